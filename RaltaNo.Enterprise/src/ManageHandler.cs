/*
 * Serves an HTTP JSON interface for employee rows kept through the "EnterpriseProvider" data
 * provider: paged lists, search, distinct column values, insert and updates.
 * EnterpriseHandlerHandler is the entry point; its "ely" prefix goes to EmployeeManageHandler,
 * which picks a sub-handler by the next path prefix, and other prefixes serve embedded .htm pages.
 * Each sub-handler reads the request form or params and builds an ISelecter, IInserter or IUpdater
 * against the Employee type, whose property names are the column names. List responses share the
 * shape {data:[...],total:n}, where data is one page from Execute and total is Count over the same
 * filter. Handlers that use private helpers store the request and response in fields first, so
 * those helpers only work after ProcessRequest has set them.
 */
using System;
using System.Web;
using System.Text;
using RaltaNo.Common;
using RaltaNo.Data;
using RaltaNo.Common.ExtJs;
using RaltaNo.Data.Serialization;
using RaltaNo.Users;
using System.Collections.Specialized;
using RaltaNo.Data.Sql;

namespace RaltaNo.Enterprise
{
    /// <summary>
    /// One employee row; the selecters, inserter, updaters and Reflection.SetProperty all reach
    /// these values through the public property names, so renaming a property changes which column
    /// or form field it binds to.
    /// </summary>
    public class Employee
    {
        private string _EmployeCode;
        private string _Username;
        private string _EnglishName;
        private string _ChineseName;
        private string _Email;
        private string _Phone;
        private string _Mobile;
        private string _LineMgr;
        private string _Position;
        private string _Department;


        /// <summary>
        /// Holds one of the three columns that EmployeMemberListHandler can list distinct values
        /// for.
        /// </summary>
        private string _Distinction;

        /// <summary>
        /// Builds an equality filter on EmployeCode and returns the single row that ExecuteSingle
        /// yields for it.
        /// </summary>
        public static Employee GetEmployeeByEmployeCode(string employeCode)
        {
            ISelecter sel = EnterpriseUtility.DbProvider.Select();
            sel.Where.And("EmployeCode", DbOperator.Equal, employeCode);
            return sel.ExecuteSingle<Employee>();
        }
        /// <summary>
        /// Looks up by Username; the update handlers load the stored row through this before
        /// overlaying form values.
        /// </summary>
        public static Employee GetEmployeeByUsername(string username)
        {
            ISelecter sel = EnterpriseUtility.DbProvider.Select();
            sel.Where.And("Username", DbOperator.Equal, username);
            return sel.ExecuteSingle<Employee>();
        }
        public string EmployeCode
        {
            get { return _EmployeCode; }
            set { _EmployeCode = value; }
        } 
        public string Username
        {
            get { return _Username; }
            set { _Username = value; }
        } 
        public string EnglishName
        {
            get { return _EnglishName; }
            set { _EnglishName = value; }
        } 
        public string ChineseName
        {
            get { return _ChineseName; }
            set { _ChineseName = value; }
        } 
        public string Email
        {
            get { return _Email; }
            set { _Email = value; }
        } 
        public string Phone
        {
            get { return _Phone; }
            set { _Phone = value; }
        } 
        public string Mobile
        {
            get { return _Mobile; }
            set { _Mobile = value; }
        } 
        public string LineMgr
        {
            get { return _LineMgr; }
            set { _LineMgr = value; }
        } 
        public string Position
        {
            get { return _Position; }
            set { _Position = value; }
        } 
        public string Department
        {
            get { return _Department; }
            set { _Department = value; }
        } 
        public string Distinction
        {
            get { return _Distinction; }
            set { _Distinction = value; }
        } 
    }

    public class EnterpriseUtility
    {
        public static DataProvider DbProvider
        {
            // Resolves the provider named "EnterpriseProvider" on every access; every query in
            // this file goes through it.
            get { return DataProvider.Instance("EnterpriseProvider"); }
        }
    }

    /// <summary>
    /// 查找员工 find
    /// </summary>
    class FindEmployeeHandler : IHttpHandler
    {
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return false; }
        }
        public void ProcessRequest(HttpContext context)
        {
            context.Response.Clear();
            NameValueCollection form = context.Request.Form;
            // Missing or unparsable paging values fall back to the defaults passed, start 0 and
            // limit 100; with start 200 and limit 50 the page holds the rows after the first 200,
            // up to 50 of them.
            int start = Utility.IntParse(form.Get("start"), 0);
            int limit = Utility.IntParse(form.Get("limit"), 100);

            ISelecter sel = EnterpriseUtility.DbProvider.Select();
            // Params also covers the query string, so the search text may come from the URL as
            // well as the form.
            string searchText = context.Request.Params.Get("query");
            if (!String.IsNullOrEmpty(searchText))
            {
                // The first term is added with And and the rest with Or, so a row matches when any
                // of the five columns contains the trimmed text; "li" becomes the pattern "%li%".
                sel.Where.And("Username", DbOperator.Like, string.Format("%{0}%", searchText.Trim()));
                sel.Where.Or("ChineseName", DbOperator.Like, string.Format("%{0}%", searchText.Trim()));
                sel.Where.Or("EnglishName", DbOperator.Like, string.Format("%{0}%", searchText.Trim()));
                sel.Where.Or("Mobile", DbOperator.Like, string.Format("%{0}%", searchText.Trim()));
                sel.Where.Or("EmployeCode", DbOperator.Like, string.Format("%{0}%", searchText.Trim()));
            }
            StringBuilder json = new StringBuilder();
            json.Append("{data:");
            // Count runs over the same Where as the page, so total is the filtered row count
            // rather than the page size; with 230 matches and limit 100, data holds at most 100
            // rows while total is 230.
            JsonSerializer.Serialize(sel.Execute<Employee>(limit, start, "Username"), json);
            json.Append(",total:");
            json.Append(sel.Count());
            json.Append('}');

            context.Response.Write(json);
        }

        #endregion
    }

    class EmployeeManageHandler : IHttpHandler
    {
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return false; }
        }


        public void ProcessRequest(HttpContext context)
        {
            // Update, insert, find and down each get their own handler; any other value, including
            // an empty one, falls through to the member list handler.
            string uri = Utility.GetRequestPrefix(context.Request,2);
            IHttpHandler handler = null;
            switch (uri)
            {
                case "update":
                    handler = new UpdateEmployeHandler();
                    break;
                case "insert":
                    handler = new InsertEmployeHandler();
                    break;
                case "find":
                    handler = new FindEmployeeHandler();
                    break;
                case "down":
                    handler = new UnderlingEmployeHandler();
                    break;
                default:
                    handler = new EmployeMemberListHandler();
                    break;

            }
            handler.ProcessRequest(context);
        }

        #endregion
    }

    /// <summary>
    /// 插入员工 Insert
    /// </summary>
    class InsertEmployeHandler : IHttpHandler
    {

        #region IHttpHandler 成员

        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            Employee emp = new Employee();
            // The username decides both the duplicate check and the empty-input error, so it is
            // read before the form is copied onto the object.
            emp.Username = context.Request.Params.Get("Username");
            if (!string.IsNullOrEmpty(emp.Username))
            {
                // Copies form values onto matching Employee properties by name.
                Reflection.SetProperty(emp, context.Request.Form);
                //业务操作检查
                ISelecter sel = EnterpriseUtility.DbProvider.Select();
                sel.Where.And("Username", DbOperator.Equal, emp.Username);
                // Set after the form copy, so any LineMgr sent by the client is replaced; new rows
                // therefore appear under the "none" list route, which filters on this same value.
                emp.LineMgr = "-None-";
                //不存在则注册 
                if (sel.Count<Employee>() == 0)
                {
                    // Insertion runs only when no row with this username exists; otherwise an
                    // error is attached to the Username field.
                    IInserter inserter = EnterpriseUtility.DbProvider.Insert();
                    inserter.Execute<Employee>(new Employee[] { emp });
                    context.Response.Write(new JsonFormResponse(true));
                }
                else
                {
                    JsonFormResponse response = new JsonFormResponse(false);
                    response.AddErrorMsg("Username", "当前员工已存在");
                    context.Response.Write(response);
                }
            }
            else
            {
                JsonFormResponse response = new JsonFormResponse(false);
                response.AddErrorMsg("Username", "用户名不能为空");
                context.Response.Write(response);
            }
        }

        #endregion
    }

    class UnderlingEmployeHandler : IHttpHandler
    {
        #region IHttpHandler 成员

        private HttpRequest Request;
        private HttpResponse Response;

        private IUser User = Utility.GetCurrentUser();

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            Request = context.Request;
            Response = context.Response;
            
            Response.Clear();
            // When no current user is found, nothing is written after the Clear, so the client
            // gets an empty body.
            IUser user = Utility.GetCurrentUser();
            if (user != null)
            {
                NameValueCollection form = Request.Form;
                int start = Utility.IntParse(form.Get("start"), 0);
                int limit = Utility.IntParse(form.Get("limit"), 100);
                string sort = form.Get("sort");
                string dir = form.Get("dir");
                FormFilter ffilter = new FormFilter(form);
                ISelecter sel = EnterpriseUtility.DbProvider.Select();
                // The manager filter comes from the form only, unlike the "down" route of the
                // member list, which reads Params.
                sel.Where.And("LineMgr", DbOperator.Equal, Request.Form.Get("LineMgr"));
                // For each named column, FormFilter decides from the posted form which condition,
                // if any, to append to the Where.
                ffilter.AppendFilterToCon("ChineseName", sel.Where);
                ffilter.AppendFilterToCon("Username", sel.Where);
                ffilter.AppendFilterToCon("EnglishName", sel.Where);
                ffilter.AppendFilterToCon("Email", sel.Where);
                ffilter.AppendFilterToCon("Phone", sel.Where);
                ffilter.AppendFilterToCon("Mobile", sel.Where);
                ffilter.AppendFilterToCon("Position", sel.Where);

                if (!string.IsNullOrEmpty(sort))
                {
                    // Only the exact text "DESC" sorts descending; any other direction, or none,
                    // sorts ascending.
                    sel.Sequence.Order(sort, dir == "DESC" ? OrderView.Desc : OrderView.Asc);
                }
                StringBuilder sbuilder = new StringBuilder("{data:");
                JsonSerializer.Serialize(sel.Execute<Employee>(limit, start, "Username"), sbuilder);
                // The doubled closing brace in the format string writes a literal } to end the
                // JSON object.
                sbuilder.AppendFormat(",total:{0}}}", sel.Count());

                Response.Write(sbuilder);
            }

        }

        #endregion
    }

    class EmployeMemberListHandler : IHttpHandler
    {
        /// <summary>
        /// Member names double as column names, since PrototypeList formats the enum value into the
        /// SQL text; only these three columns can be listed.
        /// </summary>
        enum EmployePrototype
        {
            Distinction,
            Department,
            Position
        }

        private void PrototypeList(string prefix)
        {
            // A prefix that does not parse as one of the members falls back to the default passed,
            // Department.
            EmployePrototype pro = (EmployePrototype)Utility.EnumParse(prefix, EmployePrototype.Department);


            StringBuilder sbuilder = new StringBuilder();
            sbuilder.Append('{');
            string root = Request.Params.Get("root");
            string total = Request.Params.Get("total");
            if (!string.IsNullOrEmpty(root))
            {
                // The caller may choose the JSON key for the list; it is JavaScript-encoded and
                // quoted, and the key defaults to root.
                sbuilder.AppendFormat("'{0}':", HttpUtility.JavaScriptStringEncode(root));
            }
            else
            {
                sbuilder.Append("root:");
            }
            // The doubled braces leave a literal {pfx} token in the SQL; for Position the text is
            // SELECT DISTINCT [Position] AS [Value] FROM [{pfx}Employee].
            JsonSerializer.Serialize(EnterpriseUtility.DbProvider.Sqler().ExecuteTable(String.Format("SELECT DISTINCT [{0}] AS [Value] FROM [{{pfx}}Employee]",pro)), sbuilder);
            sbuilder.Append('}');
            Response.Write(sbuilder);
        }

        private void SearchList(string lineMgr)
        {
            Response.Clear();
            NameValueCollection form = Request.Form;
            int start = Utility.IntParse(form.Get("start"), 0);
            int limit = Utility.IntParse(form.Get("limit"), 100);
            string sort = form.Get("sort");
            string dir = form.Get("dir");
            FormFilter ffilter = new FormFilter(form);
            ISelecter sel = EnterpriseUtility.DbProvider.Select();
            // An exact username lookup is used only when fewer than three form fields were posted
            // and fusername is present; that branch skips the other filters and any sort.
            if (Request.Form.Count < 3 && !string.IsNullOrEmpty(Request.Params.Get("fusername")))
            {
                sel.Where.And("Username", DbOperator.Equal,Request.Params.Get("fusername"));
            }
            else
            {
                ffilter.AppendFilterToCon("ChineseName", sel.Where);
                ffilter.AppendFilterToCon("Username", sel.Where);
                ffilter.AppendFilterToCon("EmployeCode", sel.Where);
                ffilter.AppendFilterToCon("EnglishName", sel.Where);
                ffilter.AppendFilterToCon("Email", sel.Where);
                ffilter.AppendFilterToCon("Phone", sel.Where);
                ffilter.AppendFilterToCon("Mobile", sel.Where);
                ffilter.AppendFilterToCon("Position", sel.Where);
                // An empty lineMgr, as sent by the plain list route, leaves the manager filter to
                // the form; any other value forces an exact match.
                if (string.IsNullOrEmpty(lineMgr))
                {
                    ffilter.AppendFilterToCon("LineMgr", sel.Where);   
                }
                else
                {
                    sel.Where.And("LineMgr", DbOperator.Equal, lineMgr);
                }
                if (!string.IsNullOrEmpty(sort))
                {
                    sel.Sequence.Order(sort, dir == "DESC" ? OrderView.Desc : OrderView.Asc);
                }
            }
            StringBuilder sbuilder = new StringBuilder("{data:");
            JsonSerializer.Serialize(sel.Execute<Employee>(limit, start, "Username"), sbuilder);
            sbuilder.AppendFormat(",total:{0}}}", sel.Count());

            Response.Write(sbuilder);
        }

        /// <summary>
        /// Set by ProcessRequest before either helper runs; both helpers read these fields.
        /// </summary>
        private HttpRequest Request;
        private HttpResponse Response;


        #region IHttpHandler 成员

        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            Request = context.Request;
            Response = context.Response;
            // An empty prefix lists all employees, "none" lists those whose LineMgr is "-None-" as
            // set on insert, "down" lists those under the LineMgr in the params, and any other
            // prefix returns distinct values of a column.
            string uri = Utility.GetRequestPrefix(context.Request, 3);
            switch (uri)
            {
                case "":
                {
                    SearchList(string.Empty);
                    break;
                }
                case "none":
                {
                    SearchList("-None-");
                }
                    break;
                case "down":
                {
                    SearchList(Request.Params.Get("LineMgr"));
                }
                    break;
                default:
                {
                    PrototypeList(uri);
                }
                    break;
            }
        }



        #endregion
    }

    class UpdateEmployeHandler : IHttpHandler
    {
        #region IHttpHandler 成员

        private IUser User = Utility.GetCurrentUser();

        private HttpRequest Request;
        private HttpResponse Response;


        bool IHttpHandler.IsReusable
        {
            get { return false; }
        }

       void IHttpHandler.ProcessRequest(HttpContext context)
        {
            Request = context.Request;
            Response = context.Response;
            // A prefix other than the three cases matches nothing, and no response is written.
            string uri = Utility.GetRequestPrefix(Request, 3);
            switch (uri)
            {
                case "":
                {
                    UpdateEmploy();
                    break;
                }

                case "mgr":
                {
                    MgrUpdateEmploy();
                    break;
                }
                case "line":
                {
                    UpdateLineMgr();
                    break;
                }
            }

        }
        /// <summary>
        /// 这应该只是一个手动操作的接口
        /// </summary>
        private void UpdateLineMgr() 
        {
            // Accepts a comma-separated list of usernames; Split does not trim, so "a, b" yields "
            // b" with a leading space.
            string usernames = Request.Params.Get("Username");
            

            if (!string.IsNullOrEmpty(usernames))
            {
                string[] users = usernames.Split(',');
                string lineMgr = Request.Params.Get("LineMgr");
                // Each name gets the same LineMgr in its own update; the loop stops at the first
                // update that changes no row, leaving names before it already updated, so success
                // is written only when every row changed.
                foreach (string username in users)
                {
                    Employee emp = Employee.GetEmployeeByUsername(username);
                    emp.LineMgr = lineMgr;
                    IUpdater upd = EnterpriseUtility.DbProvider.Update();
                    upd.Where.And("Username", DbOperator.Equal, username);


                    // Only the LineMgr column is written, whatever else the loaded object holds.
                    if (upd.Execute(emp, "LineMgr") == 0)
                    {
                        JsonFormResponse response = new JsonFormResponse(false);
                        response.AddErrorMsg("Username", "当前用户不存在");
                        Response.Write(response);
                        return;
                    }
                }
                Response.Write(new JsonFormResponse(true));
            }
            else
            {
                JsonFormResponse response = new JsonFormResponse(false);
                response.AddErrorMsg("Username", "参数为空");
                Response.Write(response);
            }
        }
        private void MgrUpdateEmploy()
        {
            string username = Request.Params.Get("Username");
            if (!string.IsNullOrEmpty(username))
            {
                // Loads the stored row, then overlays the posted form, so fields absent from the
                // form keep their stored values.
                Employee emp = Employee.GetEmployeeByUsername(username);

                Reflection.SetProperty(emp, Request.Form);

                IUpdater upd = EnterpriseUtility.DbProvider.Update();
                // Matches on the username held after the form overlay, so a Username in the form
                // decides which row is written.
                upd.Where.And("Username", DbOperator.Equal, emp.Username);


                // Only the five contact columns are written; position, department and manager
                // changes in the form are ignored, and zero affected rows is reported as an error
                // on Username.
                if (upd.Execute(emp, "ChineseName", "EnglishName", "Email", "Phone", "Mobile") > 0)
                {
                    Response.Write(new JsonFormResponse(true));
                }
                else
                {
                    JsonFormResponse response = new JsonFormResponse(false);
                    response.AddErrorMsg("Username", "当前用户不存在");
                    Response.Write(response);
                }
            }
            else
            {
                JsonFormResponse response = new JsonFormResponse(false);
                response.AddErrorMsg("Username", "用户不能为空");
                Response.Write(response);
            }
        }
        private void UpdateEmploy()
        {
            string username = Request.Params.Get("Username");
            if (!string.IsNullOrEmpty(username))
            {
                // Follows the same load, overlay and five-column write as MgrUpdateEmploy, with
                // the same error replies.
                Employee emp = Employee.GetEmployeeByUsername(username);

                Reflection.SetProperty(emp, Request.Form);

                IUpdater upd = EnterpriseUtility.DbProvider.Update();
                upd.Where.And("Username", DbOperator.Equal, emp.Username);


                if (upd.Execute(emp, "ChineseName", "EnglishName", "Email", "Phone", "Mobile") > 0)
                {
                    Response.Write(new JsonFormResponse(true));
                }
                else
                {
                    JsonFormResponse response = new JsonFormResponse(false);
                    response.AddErrorMsg("Username", "当前用户不存在");
                    Response.Write(response);
                }
            }
            else
            {
                JsonFormResponse response = new JsonFormResponse(false);
                response.AddErrorMsg("Username", "用户不能为空");
                Response.Write(response);
            }
        }



        #endregion
    }

    public class EnterpriseHandlerHandler : IHttpHandler
    {
        #region IHttpHandler 成员

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The first path prefix decides between the employee interface and an embedded page.
            string uri = Utility.GetRequestPrefix(context.Request);
            IHttpHandler handler = null;
            switch (uri)
            {
                case "ely":
                {
                    handler = new EmployeeManageHandler();
                    break;
                }
                default:
                {
                    // An empty prefix serves the employe page; any other prefix names the
                    // resource, so "dept" maps to RaltaNo.Enterprise.UI.dept.htm.
                    string vpath = "RaltaNo.Enterprise.UI.employe.htm";
                    if (!string.IsNullOrEmpty(uri))
                    {
                        vpath = string.Format("RaltaNo.Enterprise.UI.{0}.htm", uri);
                    }
                    handler = Utility.GetResourceHandler(GetType(), vpath);
                    break;
                }
            }
            // A null handler from the resource lookup results in nothing being written.
            if (handler != null)
            {
                handler.ProcessRequest(context);
            }
        }

        #endregion
    }
}

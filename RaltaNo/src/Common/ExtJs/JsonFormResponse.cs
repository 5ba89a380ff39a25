/*
 * Builds the JSON reply to a form submission: a success flag, extra fields for client code, and a
 * separate table of per-field errors that ToString adds under "errors" only when it has entries.
 */
using System.Collections;
using System.Text;

namespace RaltaNo.Common.ExtJs
{
    /// <summary>
    /// Json表单返回值，用于返回一个JSON值，用于客户端判断输入提交成功与否
    /// </summary>
    public class JsonFormResponse
    {
        private Hashtable hash = new Hashtable();
        private Hashtable errors = new Hashtable();
        /// <summary>
        /// init JsonFormResponse
        /// </summary>
        public JsonFormResponse(bool isSucceed)
        {
            hash["success"] = isSucceed;
        }

        public bool IsSucceed
        {
            // Throws InvalidCastException if AddMsg later stored a non-bool value under "success",
            // because it writes to the same table.
            get { return (bool) hash["success"]; }
        }

        public void AddMsg(string fieldName, object message)
        {
            AddMsg(fieldName, message,false);
        }

         ///<summary>
         ///在Json Hash中增加一个信息
         ///</summary>
        ///<param name="fieldName">字段名</param>
        ///<param name="message">信息</param>
        ///<param name="err">是否是错误消息，是，则提示给用户，否则只返回给程序使用</param>
        public void AddMsg(string fieldName, object message,bool err)
        {
            if (err)
                errors[fieldName] = message;
            else
                hash[fieldName] = message;
        }

        /// <summary>
        /// 增加一条表单错误信息
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="message"></param>
        public void AddErrorMsg(string fieldName, object message)
        {
            errors[fieldName] = message;
        }


        public override string ToString()
        {
            // An empty error table is left out; once it is attached, hash keeps the reference, so
            // later AddErrorMsg calls appear in the next ToString.
            if (errors.Count > 0)
            {
                hash["errors"] = errors;
            }
            StringBuilder sb = new StringBuilder();
            Data.Serialization.JsonSerializer.Serialize(hash,sb);
            return sb.ToString();
        }
    }
}

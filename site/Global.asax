<%@ Application Language="C#" %>
<script runat="server">
    // At each start: makes the tables of schema.sql that are missing and, while SysUser is
    // empty, the first user "admin" with password "admin" (stored through Utility.HashPassword).
    void Application_Start(object sender, EventArgs e)
    {
        RaltaNo.Data.Sql.ISqler sqler = RaltaNo.Data.DataProvider.Instance().Sqler();
        sqler.ExecuteNonQuery(System.IO.File.ReadAllText(Server.MapPath("~/App_Data/RaltaNo/schema.sql")));
        if (Convert.ToInt32(sqler.ExecuteScalar("SELECT COUNT(*) FROM {pfx}SysUser")) == 0)
            sqler.ExecuteNonQuery("INSERT INTO {pfx}SysUser (Username,Password,Alias,Roles) VALUES ({0},{1},{2},{3})",
                "admin", RaltaNo.Common.Utility.HashPassword("admin"), "Administrator", 1);
    }
</script>

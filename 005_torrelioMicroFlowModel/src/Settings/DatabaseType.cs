using System.ComponentModel;

namespace torrelio.MicroFlow.Model.Settings
{
    /// <summary>
    /// Database engines, each with display text in its Description attribute.
    /// </summary>
    public enum DatabaseType
    {
        [Description("SQL Server")]
        SqlServer,
        [Description("Oracle")]
        Oracle
    }
}

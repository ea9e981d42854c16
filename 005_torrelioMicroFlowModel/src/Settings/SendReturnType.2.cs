using System.ComponentModel;

namespace torrelio.MicroFlow.Model.Settings
{
    /// <summary>
    /// Return destinations, each with display text in its Description attribute; Directory is 0 and
    /// so is the default.
    /// </summary>
    public enum SendReturnType
    {
        [Description("Diretório")]
        Directory,
        [Description("SQL Server")]
        SqlServer,
        [Description("Oracle")]
        Oracle
    }
}

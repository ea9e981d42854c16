/*
 * Lists the storage kinds a send or return configuration can use, each with display text read by
 * GetText.
 */
using System.ComponentModel;
using torrelio.MicroFlow.Model.Config;

namespace torrelio.MicroFlow.Model.Settings
{
    public enum SendReturnType
    {
        [Description("Directory")]
        Directory,
        [Description("SQL Server")]
        SqlSever,
        [Description("Oracle")]
        Oracle
    }
}

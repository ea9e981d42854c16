/*
 * Configuration kinds; String is 0 and so is the default.
 */
namespace torrelio.MicroFlow.Model.Config
{
    public enum TypeEnum
    {
        String,
        DbSqlServer,
        DbOracle,
        Directory

    }
}

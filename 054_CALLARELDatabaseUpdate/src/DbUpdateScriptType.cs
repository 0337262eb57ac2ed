/*
 * Lists two script kinds, SQL and Powershell, with implicit underlying values 0 and 1.
 */
namespace CALLAREL.DatabaseUpdate
{
    public enum DbUpdateScriptType
    {
        SQL,
        Powershell
    }
}

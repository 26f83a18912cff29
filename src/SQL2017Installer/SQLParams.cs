/*
 * Declares an empty class that has no members, fields or behavior.
 */
namespace SQL2017Installer
{
    class SQLParams
    {
    }
}

/*
 * Declares an empty internal class in the backup namespace; it has no members.
 */
using Telmetra.Lib;
using Telmetra.Data;

namespace Telmetra.Backup
{
    internal class CryptoHelper
    {
    }
}

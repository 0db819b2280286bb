/*
 * Holds one fixed 64-character hex string as an assembly-internal compile-time constant.
 */
namespace Obvito.Portlink.Customer
{
    internal static class UpdateBuild
    {
        internal const string Hash = "31d9e2aaa14ac480c6671d8c9f0faca110cedf2cd696edb88b899af82bb99456";
    }
}

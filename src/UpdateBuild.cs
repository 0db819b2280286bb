/*
 * The SHA-256 digest that the embedded update helper (App.Updater) is pinned to; CustomerUpdates
 * checks the helper against it and names the extracted file after it.
 */
namespace Obvito.Portlink.Customer
{
    internal static class UpdateBuild
    {
        internal const string Hash = "31d9e2aaa14ac480c6671d8c9f0faca110cedf2cd696edb88b899af82bb99456";
    }
}

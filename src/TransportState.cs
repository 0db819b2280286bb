/*
 * Link states, where Unknown is first and therefore the zero default value.
 */
namespace Obvito.Portlink.Customer
{
    internal enum TransportState
    {
        Unknown,

        Established,

        Absent,
    }
}

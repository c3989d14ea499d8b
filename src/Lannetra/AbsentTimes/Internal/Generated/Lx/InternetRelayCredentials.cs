/*
 * Declares an empty class with no members.
 */
namespace Lannetra.AbsentTimes.Internal.Generated.Lx {
    public class InternetRelayCredentials {
    }
}

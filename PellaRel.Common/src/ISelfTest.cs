/*
 * Contract for objects that can run a check on themselves.
 */
namespace PellaRel.Common
{
    public interface ISelfTest
    {
        void SelfTest();
    }
}

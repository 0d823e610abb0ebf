/*
 * Supplies the current context; DatabaseManager.Context calls it on every read.
 */
namespace PellaRel.Common {

    public interface IDatabaseContextResolver {

        DatabaseContext GetCurrentContext();

    }

}

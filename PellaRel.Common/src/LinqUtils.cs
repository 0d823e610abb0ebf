/*
 * Builds the lazy Cartesian product of the sequences: {1,2} and {a,b} give
 * (1,a),(1,b),(2,a),(2,b). No input sequences gives one empty tuple, and any empty input sequence
 * gives none.
 */
using System.Collections.Generic;
using System.Linq;

namespace PellaRel.Common
{
    public static class LinqUtils
    {
        public static IEnumerable<IEnumerable<T>> CartesianProduct<T>(IEnumerable<IEnumerable<T>> sequences)
        {
            IEnumerable<IEnumerable<T>> emptyProduct = new[] { Enumerable.Empty<T>() };
            return sequences.Aggregate(
              emptyProduct,
              (accumulator, sequence) =>
                from accseq in accumulator from item in sequence select accseq.Concat(new[] { item }));
        }
    }
}

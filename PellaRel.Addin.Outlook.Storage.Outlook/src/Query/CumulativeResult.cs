/*
 * Gathers search results that arrive as separate portions, possibly from several threads, behind
 * one lock, and reports completion when the count of added portions equals the total given at
 * construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Query
{
    public class CumulativeResult
    {
        List<List<SearchItem>> portions;
        int allPortions;
        private readonly object portionsLocker = new object();

        public CumulativeResult(int allPortions)
        {
            this.allPortions = allPortions;
            this.portions = new List<List<SearchItem>>();
        }

        public List<SearchItem> GetResult()
        {
            lock (this.portionsLocker)
            {
                // Flattens portions in the order they were added into a new list.
                return this.portions.SelectMany(p => p).ToList();
            }
        }

        public bool IsItDone()
        {
            lock (this.portionsLocker)
            {
                // Only the count matters, so an empty portion still counts, and adding more than
                // expected makes this false again.
                return this.portions.Count == this.allPortions;
            }
        }

        public void Add(List<SearchItem> searchItems)
        {
            lock (this.portionsLocker)
            {
                this.portions.Add(searchItems);
            }
        }
    }
}

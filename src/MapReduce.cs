/*
 * Runs a map-reduce over key/value tuples held since construction. Map applies a caller function
 * to each stored tuple in parallel, optionally filters what it yields, and returns all produced
 * tuples through an out parameter. Reduce groups tuples by key and reduces each group's values to
 * one value in parallel. Both append to shared lists under a lock on the instance, so output order
 * depends on thread scheduling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace System.Threading.Tasks
{
    public class MapReduce<KEY, VALUE>
    {
        /// <summary>
        /// The tuples every Map overload iterates; Reduce takes its own input instead.
        /// </summary>
        private IEnumerable<Tuple<KEY, VALUE>> input;
        public MapReduce(IEnumerable<Tuple<KEY, VALUE>> _input)
        {
            this.input = _input;
        }
        public void Map<KEY2, VALUE2>(Func<Tuple<KEY, VALUE>, IEnumerable<Tuple<KEY2, VALUE2>>> UserDefinedMap, out IEnumerable<Tuple<KEY2, VALUE2>> TupleCollection)
        {
            List<Tuple<KEY2, VALUE2>> TupleCollection2 = new List<Tuple<KEY2, VALUE2>>();
            Parallel.ForEach(input, item =>
            {
                // The user map call sits inside the lock, so in this overload map calls run one at
                // a time even though the iteration is parallel.
                Monitor.Enter(this);
                try
                {
                    var mapresult = UserDefinedMap(item);
                    // Sizes the list to fit exactly, e.g. count 3 plus 2 results gives capacity 5;
                    // Count() enumerates the map result once before AddRange does again.
                    TupleCollection2.Capacity = TupleCollection2.Count + mapresult.Count();
                    TupleCollection2.AddRange(mapresult);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            });
            TupleCollection = TupleCollection2;
        }

        public void Map<KEY2, VALUE2>(Func<Tuple<KEY, VALUE>, IEnumerable<Tuple<KEY2, VALUE2>>> UserDefinedMap, Func<KEY2, VALUE2, bool> Filter, out IEnumerable<Tuple<KEY2, VALUE2>> TupleCollection)
        {
            List<Tuple<KEY2, VALUE2>> TupleCollection2 = new List<Tuple<KEY2, VALUE2>>();
            Parallel.ForEach(input, item =>
            {
                var mapresult = UserDefinedMap(item).ToList();
                for (int i = 0; i < mapresult.Count; i++)
                {
                    // Dropping index i shifts the next tuple into it, so i-- rechecks that slot:
                    // rejecting b in [a,b,c] moves c to index 1.
                    if (!Filter(mapresult[i].Item1,mapresult[i].Item2))
                    {
                        mapresult.RemoveAt(i);
                        i--;
                    }
                }
                // Only the append is locked here, so map and filter run concurrently.
                Monitor.Enter(this);
                TupleCollection2.Capacity = TupleCollection2.Count + mapresult.Count();
                TupleCollection2.AddRange(mapresult);
                Monitor.Exit(this);
            });
            TupleCollection = TupleCollection2;
        }
        public IEnumerable<Tuple<KEY2, VALUE2>> Reduce<KEY2, VALUE2>(IEnumerable<Tuple<KEY2, VALUE2>> input, Func<KEY2, VALUE2[], VALUE2> mapfunction, Func<IEnumerable<Tuple<KEY2,VALUE2>>, Dictionary<KEY2,VALUE2[]>> group = null)
        {
            Dictionary<KEY2, VALUE2[]> groups;
            if (group == null)
            {
                groups = new Dictionary<KEY2, VALUE2[]>(); 
                foreach (var item in input)
                {
                    if (groups.ContainsKey(item.Item1))
                    {
                        // Each added value copies the group's array into a new one, one element
                        // longer.
                        List<VALUE2> collection = new List<VALUE2>(groups[item.Item1]);
                        collection.Add(item.Item2);
                        groups[item.Item1] = collection.ToArray();
                    }
                    else
                    {
                        groups.Add(item.Item1, new VALUE2[] { item.Item2 });
                    }
                }
            }
            else
            {
                // A caller-supplied grouping replaces the default one entirely.
                groups = group(input);
            }
            var reduced = new List<Tuple<KEY2, VALUE2>>();
            // Yields one tuple per group key.
            Parallel.ForEach(groups, item =>
            {
                var reduce=mapfunction(item.Key, item.Value);
                Monitor.Enter(this);
                reduced.Add(new Tuple<KEY2, VALUE2>(item.Key, reduce));
                Monitor.Exit(this);
            });
            return reduced;
        }
    }
}

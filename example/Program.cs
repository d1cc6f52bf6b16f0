using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

// Word count: reads text from standard input and prints "word count" a line, sorted by word.
var lines = new List<Tuple<int, string>>();
string line;
while ((line = Console.ReadLine()) != null)
    lines.Add(Tuple.Create(lines.Count + 1, line));

var job = new MapReduce<int, string>(lines);
job.Map(item => item.Item2.Split(' ').Select(word => Tuple.Create(word, 1)),
        (word, count) => word != "", out IEnumerable<Tuple<string, int>> words);
foreach (var pair in job.Reduce(words, (word, counts) => counts.Sum()).OrderBy(pair => pair.Item1, StringComparer.Ordinal))
    Console.WriteLine($"{pair.Item1} {pair.Item2}");

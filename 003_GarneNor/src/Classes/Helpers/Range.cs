/*
 * Parses number lists such as "1,3-5;8" into integers: each entry split on commas or semicolons is
 * first read as a single number and, if that throws, as a dash-separated range expanded by range.
 * Tracing the example, "1" parses directly, "3-5" fails and becomes 3, 4, 5, and "8" parses,
 * giving [1, 3, 4, 5, 8].
 */
using System;
using System.Collections.Generic;

namespace GarneNor.Classes.Helpers
{
    public class Range
    {
        public Range()
        {

        }

        public static List<int> range(int a, int b)
        {
            List<int> outputList = new List<int>();
            // Both ends are included; if a exceeds b the loop never runs, so "5-3" adds nothing.
            for (int i = a; i <= b; i++)
                outputList.Add(i);
            return outputList;
        }

        public static int[] Interpret(string input)
        {
            return parse(input).ToArray();
        }

        public static List<int> parse(string input)
        {
            List<int> outputList = new List<int>();
            foreach (string entry in input.Split(new char[] { ';', ',' }))
            {
                try
                {
                    // int.Parse accepts surrounding spaces, so an entry like " 2" from "1, 2"
                    // still parses.
                    int cleanResult = int.Parse(entry);
                    outputList.Add(cleanResult);
                }
                catch
                {
                    var rangeEnds = entry.Split(new char[] { '-' });


                    int a = int.Parse(rangeEnds[0]);
                    int b = int.Parse(rangeEnds[1]);
                    outputList.AddRange(range(a, b));
                }
            }
            return outputList;
        }
    }
}

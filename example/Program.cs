/*
 * Starts the agent with the tag "example", then loops forever. Each second it prints Add(i, 2i),
 * so a tracepoint on Add's lines gets a steady stream of hits.
 */
using System;
using System.Threading;
using CalnoLix;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Settings come from App.config (AppSettings) and NV_* environment variables.
            NV.Start(tags: "example");

            for (int i = 1; ; i++)
            {
                Console.WriteLine($"Add({i}, {i * 2}) = {Add(i, i * 2)}");
                Thread.Sleep(1000);
            }
        }

        public static int Add(int a, int b)
        {
            int sum = a + b;
            return sum;
        }
    }
}

using System.Collections.Generic;

namespace CalnoLix.Tests
{
    // Tracepoint targets. The tests set tracepoints on lines of this file by number: keep the lines in place.
    public class Demo
    {
        /// <summary>
        /// Private field, read as this.calls in conditions and log messages.
        /// </summary>
        private int calls = 0;
        public string Label { get; set; } = "demo";

        public int Work(int a)
        {
            int sum = a * 5;
            calls++;
            return sum;
        }
    }

    public class Pricing
    {
        public int Total(int a, int b)
        {
            int sum = a + b;
            return sum * 2;
        }
    }

    public class Node
    {
        public string Name = "node";
        public Node Next;
    }

    public class Shapes
    {
        public int Fill(int n)
        {
            var twins = new List<int> { 1, 1, 2 };
            var many = new List<int> { 10, 11, 12, 13, 14, 15, 16, 17 };
            var text = new string('x', 50);
            var loop = new Node { Name = "loop" };
            // A node that points to itself, for capture to stop at.
            loop.Next = loop;
            // Four nodes deep, so "deep" lies past a depth limit of 3.
            var chain = new Node { Next = new Node { Next = new Node { Next = new Node { Name = "deep" } } } };
            return twins.Count + many.Count + text.Length + n;
        }
    }
}

namespace CalnoLix.Tests
{
    // Tracepoint targets in a second file whose name ends with "Targets.cs". Keep the lines in place.
    public class Ledger
    {
        private int Opened { get; set; } = 7;

        public int Post(int amount)
        {
            int total = 0;
            for (int i = 0; i < amount; i++)
                total += i;
            foreach (var step in new[] { 1, 2 })
            {
                string word = "w" + step;
                total += word.Length;
            }
            return total;
        }

        public int Post(string amount)
        {
            return amount.Length;
        }
    }
}

using System;
using System.IO;
using CalnoLix.Parser;
using Xunit;

namespace CalnoLix.Tests
{
    [Collection("Agent")]
    public class LoggingAndParserTests
    {
        [Fact]
        public void LogLineLandsInTheDaysFile()
        {
            string message = "log-test-" + Guid.NewGuid();

            Logging.LogMessage(LogLevel.Warning, message, "ex-message");

            // The agent joins its log path with backslashes; on Linux that is one file name.
            string file = $"{ClientSettings.Log_file_path}\\Tests\\log_{DateTime.Now:yyyy-MM-dd}.txt";
            Assert.Contains($"|Warning|{message}|ex-message|", File.ReadAllText(file));
        }

        [Fact]
        public void ParserFindsMethodClassAndNamespaceOfALine()
        {
            string previous = Environment.CurrentDirectory;
            string dir = Directory.CreateDirectory(Path.Combine(AgentFixture.WorkDir, "parser", "cwd")).FullName;
            // The parser reads the parent of the working directory + "\" + the given name.
            File.WriteAllText(Path.GetDirectoryName(dir) + "\\Sample.cs", string.Join("\n",
                "namespace Shop.Orders",
                "{",
                "    public class OrderService",
                "    {",
                "        public int Total(int price, int count)",
                "        {",
                "            int total = price * count;",
                "            return total;",
                "        }",
                "    }",
                "}"));
            try
            {
                Environment.CurrentDirectory = dir;
                var parser = new NETSourceFileParser();
                parser.Parse("/Sample.cs", 7);

                Assert.Equal("Total", parser.MethodName);
                Assert.Equal("OrderService", parser.ClassName);
                Assert.Equal("Shop.Orders", parser.NamespaceName);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }
    }
}

/*
 * Tests, in the shared agent collection, that a warning log line reaches the day's log file for
 * the instance, and that the source parser maps a line number to its method, class and namespace.
 * The parser test writes a sample C# file beside a scratch working directory and switches the
 * process's current directory for the calls. It restores the directory in finally, so later tests
 * resolve relative paths as before.
 */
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

            // The "Tests" folder in the path below is the instance name that the fixture passed to
            // LoadSettings.
            Logging.LogMessage(LogLevel.Warning, message, "ex-message");

            // The agent joins its log path with backslashes; on Linux that is one file name.
            string file = $"{ClientSettings.Log_file_path}\\Tests\\log_{DateTime.Now:yyyy-MM-dd}.txt";
            // The line is pipe-separated: level, then message, then the exception text.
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
                "    internal static class OrderService",
                "    {",
                "        public static int Count",
                "        {",
                "            get",
                "            {",
                "                return 1;",
                "            }",
                "        }",
                "",
                "        public static int Total(int price, int count = default(int))",
                "        {",
                "            int total = price * count;",
                "            return total;",
                "        }",
                "",
                "        protected static int Tax(int total)",
                "        {",
                "            return total / 10;",
                "        }",
                "",
                "        static int Default()",
                "        {",
                "            return 1;",
                "        }",
                "    }",
                "}"));
            try
            {
                // This is set only inside try, so finally always puts the process-wide directory
                // back; the cancelling-feed test later reads its certificate by a relative path.
                Environment.CurrentDirectory = dir;
                var parser = new NETSourceFileParser();
                parser.Parse("/Sample.cs", 15);

                Assert.Equal("Total", parser.MethodName);
                Assert.Equal("OrderService", parser.ClassName);
                Assert.Equal("Shop.Orders", parser.NamespaceName);
                // A property accessor, and methods with other modifiers or none.
                foreach (var (line, method) in new[] { (9, "Count"), (21, "Tax"), (26, "Default") })
                {
                    parser.Parse("/Sample.cs", line);
                    Assert.Equal(method, parser.MethodName);
                }
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }
    }
}

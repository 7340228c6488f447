using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CalnoLix.Parser
{
    /// <summary>
    /// Guesses the method, class and namespace enclosing a source line by scanning the text upward
    /// from that line; it does not parse C#.
    /// </summary>
    public class NETSourceFileParser : IParser
    {
        // Two or more words, the last one (the name) followed by "(" or the line's end, and no
        // statement or query keyword before the "(".
        private const string MemberDeclaration = @"^\s*(?![^(]*\b(return|new|throw|await|else|yield|case|get|set|init|from|select|where|orderby|group|join|let|into|on)\b)([A-Za-z_][\w<>\[\],.?]*\s+)+[A-Za-z_][\w<>]*\s*(\(|$)";

        private string _methodName;
        private string _className;
        private string _namespaceName;

        public string MethodName { get => _methodName; set => _methodName = value; }
        public string ClassName { get => _className; set => _className = value; }
        public string NamespaceName { get => _namespaceName; set => _namespaceName = value; }

        public void Parse(string sourceFileName, int lineNumber)
        {
            // The source path is built from the parent of the working directory, with every "bin"
            // and "Debug" folder name removed, so the result depends on where the process is
            // started.
            string basePath = Path.GetDirectoryName(Environment.CurrentDirectory);

            if(basePath.Contains("bin")) basePath = Regex.Replace(basePath, @"(?<=^|[\\/])bin(?=[\\/]|$)", "");
            if (basePath.Contains("Debug")) basePath = Regex.Replace(basePath, @"(?<=^|[\\/])Debug(?=[\\/]|$)", "");

            basePath = basePath.Replace("\\\\", "");
            // Leading slashes are dropped so a path like "/src/A.cs" is joined as
            // basePath\src\A.cs.
            sourceFileName = basePath + "\\" + sourceFileName.TrimStart(new char[] { '/' });

            using (StreamReader sr = File.OpenText(sourceFileName))
            {
                string readLine;
                Dictionary<int, string> map = new Dictionary<int, string>();
                int currentLine = 1;
                while((readLine = sr.ReadLine()) != null)
                {
                    // Only lines 1 through lineNumber are kept; line numbers are 1-based.
                    if (currentLine > lineNumber) break;

                    map.Add(currentLine, readLine);
                    currentLine++;
                }

                // Descending order makes First() pick the nearest matching line above the target
                // line.
                var sortedmap = map.OrderByDescending(l => l.Key);
                
                // Find Method Name: the nearest member declaration above, with or without modifiers,
                // such as "static int Total(int a = default(int))" or a property's "public int Count".
                _methodName = sortedmap
                    .Where(
                        l => l.Key < lineNumber 
                            && Regex.IsMatch(l.Value, MemberDeclaration) && !l.Value.TrimEnd().EndsWith(";")
                            && !(l.Value.Contains("class") || l.Value.Contains("namespace"))
                    )
                    .First()
                    .Value.Trim().Split(new char[] { '(' })[0].Trim().Split(' ').Last();

                // Find Class Name
                _className = sortedmap
                    .Where(l =>
                            l.Key < lineNumber &&
                            l.Value.Contains("class")
                    )
                    .First().Value.Trim().Split(' ').SkipWhile(w => w != "class").Skip(1).First();

                // Find Namespace Name
                _namespaceName = sortedmap
                    .Where(
                        l =>
                        l.Key < lineNumber &&
                        l.Value.Contains("namespace")
                    )
                    .First()
                    .Value.Trim().Split(' ')[1].TrimEnd(';');
            }
        }
    }
}

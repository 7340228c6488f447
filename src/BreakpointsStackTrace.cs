/*
 * Simple containers for a stack trace: an NVStackTrace holds an ordered list of NVStackFrame
 * entries, each giving class, method, file, line, column and depth.
 */
using System.Collections.Generic;

namespace CalnoLix
{
	public class NVStackTrace
	{
		public List<NVStackFrame> Frames { get; set; }

		public NVStackTrace()
		{
			// Starts with an empty list, so callers can add frames without checking for null.
			Frames = new List<NVStackFrame>();
		}
	}

	public class NVStackFrame
	{
		public string ClassName { get; set; }
		public string MethodName { get; set; }
		public int LineNumber { get; set; }
		public int Depth { get; set; }
		public string FileName { get; set; }
		public int ColumnNumber { get; set; }
	}
}

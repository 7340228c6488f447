/*
 * Runs each time an injected tracepoint call executes inside a patched method. Under the lock
 * shared with patching, it finds the active tracepoint by id, resolves its class, and builds a
 * cleaned stack trace. It captures locals, parameters, fields and properties into variables,
 * reports them through BreakpointRegistry.Hit, and copies timing state back to the stored
 * tracepoint. When the fire-count check passes, it marks the tracepoint passed and removes it from
 * PatchMap, which is what lets SendBreakpointsForPatching queue it again.
 */
using HarmonyLib;
using CalnoLix.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;

namespace CalnoLix
{
    public class TraceInfo
    {
        /// <summary>
        /// Resolved by name through AccessTools so the private method can be the Call operand the
        /// transpiler emits; its parameter order must match the values the injected IL pushes.
        /// </summary>
        public static MethodInfo GetTraceInfoCallBack = AccessTools.Method(typeof(TraceInfo), nameof(TraceInfo.GetTraceInfo));

        private static void GetTraceInfo(string breakPointId, object thisObject, object[] parameters = null, object[] locals = null)
        {
            // Takes the same lock SendBreakpointsForPatching holds while pruning PatchMap, so a
            // hit never sees the map mid-change and concurrent hits run one at a time.
            lock (PatchInfo._lockObject)
            {
                System.Diagnostics.Debug.WriteLine("Begin call from tracer");
                try
                {
                    var listOfCapturedVariables = new List<Variable>();

                    // Returns null unless the id belongs to a key that is patched, not yet passed
                    // and at a valid offset, so a hit after removal is ignored.
                    var currentBreakpoint = GetBreakpointByBreakpointId(breakPointId);
                    if (currentBreakpoint == null)
                        return;

                    // The class of the tracepoint being hit, found the same way patching found it.
                    var currentType = PatchHelperMethods.InitializeAssemblyType(currentBreakpoint.Args["namespace"], currentBreakpoint.Args["classname"]);

                    // Skipping one frame drops GetTraceInfo itself, so frame 0 is the patched
                    // method; true asks for file and line data.
                    var stackTrace = new System.Diagnostics.StackTrace(1, true);
                    var nvStackTrace = ProcessStackFrames(stackTrace, currentBreakpoint, currentType);

                    // Depth counter shared by reference through every capture helper below.
                    var newDepth = 1;

                    // Check if this is an async state machine object
                    if (thisObject != null && (thisObject.GetType().Name.Contains("DisplayClass>__8") || thisObject.GetType().Name.Contains(">d__8") ||
                        thisObject.GetType().Name.Contains("<>c__DisplayClass8_0")))
                    {
                        // For closure and state-machine objects recognised by these name
                        // fragments, values are read from thisObject instead of the locals and
                        // parameters arrays.
                        PatchHelperMethods.ProcessParametersFromAsyncMethod(currentType, thisObject, ref listOfCapturedVariables, ref newDepth);
                    }
                    else
                    {
                        // Locals are captured before parameters, followed by fields and
                        // properties, and the list keeps that order.
                        PatchHelperMethods.ProcessLocalVariablesToVariables(MethodLocalVariable.LocalVariables, currentBreakpoint.BreakpointId, locals, ref listOfCapturedVariables, ref newDepth);
                        PatchHelperMethods.ProcessParametersToVariables(MethodParameter.Parameters, currentBreakpoint.BreakpointId, parameters, ref listOfCapturedVariables, ref newDepth);
                    }

                    PatchHelperMethods.ProcessClassFieldsToVariables(currentType, thisObject, ref listOfCapturedVariables, ref newDepth);
                    PatchHelperMethods.ProcessClassPropertiesToVariables(currentType, thisObject, ref listOfCapturedVariables, ref newDepth);

                    // BreakpointRegistry.Hit works on a copy; only the last-fired time and the
                    // suppressed count are written back to the stored key.
                    Breakpoint breakpointCopy = new Breakpoint(currentBreakpoint);

                    BreakpointRegistry.Hit(breakpointCopy, listOfCapturedVariables, nvStackTrace);
                    currentBreakpoint.SetLastFiredTime(breakpointCopy.LastFiredTime);
                    currentBreakpoint.SetSuppressedCount(breakpointCopy.SuppressedCount);

                    // Remove breakpoint after first hit
                    if (!BreakpointRegistry.fireCountBP.ContainsKey(currentBreakpoint.BreakpointId) ||
                       (currentBreakpoint.FireCount - BreakpointRegistry.fireCountBP[currentBreakpoint.BreakpointId] == 0))
                    {
                        // Remove the breakpoint from the list
                        var method = Extensions.GetMethod(currentType, Patcher.PatchMap.First(x => x.Value.ContainsKey(currentBreakpoint)).Key.Name,
                            MethodParameter.Parameters[currentBreakpoint.BreakpointId]);
                        // Reached when fireCountBP has no entry for the id or when FireCount
                        // equals the stored count, e.g. 3 against 3. The method is first looked up
                        // again on the class by name and parameter list.
                        if (Patcher.PatchMap.Any() && method != null)
                        {
                            // IsPassed tells SendBreakpointsForPatching to queue this tracepoint
                            // again, and removing the key stops later GetBreakpointByBreakpointId
                            // lookups from finding it.
                            Patcher.PatchMap[method].Keys.First(x => x == currentBreakpoint).IsPassed = true;
                            Patcher.PatchMap[method].Remove(currentBreakpoint);
                        }

                        System.Diagnostics.Debug.WriteLine("End call from tracer");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so the patched method carries on after a
                    // failed capture.
                    Logging.LogMessage(LogLevel.Error, "Error from injected code : " + ex.Message);
                    System.Diagnostics.Debug.WriteLine("Error " + ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// First finds the method whose map holds a key with this id, then picks the active key
        /// from that same map.
        /// </summary>
        private static Breakpoint GetBreakpointByBreakpointId(string bpId)
        {
            return Patcher.PatchMap.FirstOrDefault(x => x.Value.Keys.Where(y => y.BreakpointId == bpId).Any()).Value != null ?
                Patcher.PatchMap.FirstOrDefault(x => x.Value.Keys.Where(y => y.BreakpointId == bpId).Any()).Value
                .FirstOrDefault(z => z.Key.BreakpointId == bpId && z.Key.IsPatched && !z.Key.IsPassed && z.Value != -1).Key : null;
        }

        private static NVStackTrace ProcessStackFrames(System.Diagnostics.StackTrace st, Breakpoint currentBreakpoint, Type currentType)
        {
            var returnVal = new NVStackTrace();

            // Depth counts every frame, including frames without a method, so Depth values may
            // skip numbers.
            var depth = 0;

            foreach (var sf in st.GetFrames())
            {
                var mb = sf.GetMethod();
                if (mb != null)
                {
                    var methodName = mb.Name;
                    methodName = methodName.Replace("DMD<", "");
                    // Patched method names are cleaned so frames show the source method name, e.g.
                    // Harmony's "Shop.Account.Deposit_Patch5" becomes "Deposit", for any patch
                    // number.
                    methodName = methodName.Contains("_Patch") ? methodName.Substring(0, methodName.LastIndexOf("_Patch")).TrimEnd('>').Split('.').Last() : methodName;

                    var fileName = string.Empty;
                    var lineNumber = 0;
                    var columnNumber = 0;

                    PatchHelperMethods.GetMethodLineNumberColumnNumberAndFileNameFromStackFrame(sf, currentType, out fileName, out lineNumber, out columnNumber);

                    // Keeps only the last backslash-separated part with a leading slash, e.g.
                    // C:\src\Account.cs becomes /Account.cs.
                    fileName = !string.IsNullOrEmpty(fileName) ? "/" + fileName.Split('\\').Last() : fileName;
                    
                    if (depth == 0)
                    {
                        //Make sure for the top level frame we match the current breakpoint, not the first tracepoint
                        fileName = currentBreakpoint.getFilename();
                        lineNumber = currentBreakpoint.LineNumber;
                        columnNumber = 0;
                    }
                    // Lambda names such as <Main>b__0_0 lose the angle bracket and the >b__
                    // suffix, giving Main.
                    if (methodName.Contains(">b__"))
                    {
                        methodName = methodName.Replace("<", "");
                        methodName = methodName.Substring(0, methodName.IndexOf(">b__"));
                    }
                    // Zero line or column numbers and empty file names fall back to the
                    // StackFrame's own values, and a missing declaring type falls back to the
                    // tracepoint's classname arg.
                    returnVal.Frames.Add(new NVStackFrame()
                    {
                        ClassName = mb.DeclaringType != null ? mb.DeclaringType.Name : currentBreakpoint.Args.First(x => x.Key == "classname").Value,
                        MethodName = methodName,      // Strip off extra stuff generated by compiler for Lambdas and ASync
                        LineNumber = lineNumber == 0 ? sf.GetFileLineNumber() : lineNumber,
                        FileName = string.IsNullOrEmpty(fileName) ? sf.GetFileName() : fileName,
                        ColumnNumber = columnNumber == 0 ? sf.GetFileColumnNumber() : columnNumber,
                        Depth = depth
                    });
                }
                depth++;
            }
            return returnVal;
        }
    }
}

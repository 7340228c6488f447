/*
 * Turns a breakpoint hit into a snapshot and posts it to the server. Hit either processes the
 * breakpoint on the calling thread or only queues it. ProcessBreakpoint checks a per-thread guard
 * and the fire count, builds an expression evaluator from the locals, checks the condition and
 * evaluates watches. It then hands off to CreateSnapshot or ProcessLogpoint and posts the result
 * on a background task. CreateSnapshot fills a TSFile from watches, frames and the breakpoint,
 * sharing one TSContext whose value map, path stack and counter bound and deduplicate the
 * recursive walk through ProcessVariable, ProcessChildren and the collection and field walkers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;
using System.Net.Http;
using System.Dynamic;
using System.Collections;
using CodingSeb.ExpressionEvaluator;

namespace CalnoLix
{
    public class BreakpointRegistry
    {
        /// <summary>
        /// When true, Hit builds the snapshot inline on the hitting thread; when false, only the
        /// breakpoint object is queued, so the locals and stack passed to Hit are not kept.
        /// </summary>
        public static bool Sync = true;
        /// <summary>
        /// Per-thread re-entrancy flag: while a hit is being processed on a thread, any further hit
        /// on that same thread, such as one reached through expression evaluation or ToString
        /// calls, is skipped; other threads keep their own flag.
        /// </summary>
        public static ThreadLocal<bool> firing = new ThreadLocal<bool>(() => false);
        /// <summary>
        /// Fire count per breakpoint id, kept across all hits and threads for the life of the
        /// process.
        /// </summary>
        public static ConcurrentDictionary<string, int> fireCountBP = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Only string values pass through here; with the default 512, a 600-character string keeps
        /// its first 512 characters and a shorter one comes back unchanged.
        /// </summary>
        private static string TrimByContext(string str, TSContext context)
        {
            if (str.Length > context.MaxStringLength)
            {
                return str.Substring(0, context.MaxStringLength);
            }
            return str;
        }

        // This is the method that reports breakpoint hit
        public static void Hit(IBreakpoint breakpoint, List<Variable> localVars, NVStackTrace st)
        {
            Logging.LogMessage(LogLevel.Debug, "hit");
            Logging.LogMessage(LogLevel.Information, "hit");
            if (Sync)
            {
                ProcessBreakpoint(breakpoint, localVars, st);
            }
            else
            {
                try
                {
                    AsyncQueue.TaskProducer(breakpoint);
                }
                catch (Exception ex)
                {
                    Logging.LogMessage(LogLevel.Error, "Process Breakpoint failed!", ex.Message, ex.StackTrace);
                }
            }
        }

        public static void ProcessBreakpoint(IBreakpoint bp, List<Variable> localVars, NVStackTrace st)
        {
            if (!firing.Value)
            {
                Logging.LogMessage(LogLevel.Debug, string.Format("hit {0} {1} {2}", bp.BreakpointId, bp.getFilename(), bp.LineNumber));
                try
                {
                    // Set before anything that may run user code; the finally block clears it
                    // again even after the early returns below.
                    firing.Value = true;
                    TSFile ts_file = null;
                    if (!fireCountBP.ContainsKey(bp.BreakpointId))
                        fireCountBP[bp.BreakpointId] = 0;
                    int fc = fireCountBP[bp.BreakpointId];
                    // The count goes to CanFire by reference, and whatever value CanFire leaves
                    // there is stored back only when firing is allowed, so a rejected hit leaves
                    // the stored count as it was.
                    if (!bp.CanFire(ref fc))
                    {
                        Logging.LogMessage(LogLevel.Debug, string.Format("Rate limit hit for {0}", bp.BreakpointId));
                        return;
                    }
                    fireCountBP[bp.BreakpointId] = fc;
                    // A fresh evaluator per hit, so variables from one hit never carry into the
                    // next.
                    ExpressionEvaluator evaluator = new ExpressionEvaluator();
                    var lnd = new Dictionary<string, object>();

                    // Builds the evaluator's variable map. A dotted name is grouped under its
                    // first part as an ExpandoObject member named by its second part, so
                    // "this.count" becomes member count of variable this, and any further parts
                    // are dropped. A repeated plain name, or a group key already holding a
                    // non-Expando value, throws, and the outer catch abandons the hit.
                    foreach (var x in localVars.OrderByDescending(x => x.Name))
                    {
                        if (x.Name.Contains("."))
                        {
                            var xsplit = x.Name.Split('.');

                            IDictionary<string, object> d = null;
                            if (lnd.ContainsKey(xsplit[0]))
                            {
                                d = (ExpandoObject)lnd[xsplit[0]];
                                d.Add(xsplit[1], x.Value);
                            }
                            else
                            {
                                d = new ExpandoObject();
                                d.Add(xsplit[1], x.Value);
                                lnd.Add(xsplit[0], d);
                            }
                        }
                        else
                        {
                            lnd.Add(x.Name, x.Value);
                        }
                    }
                    evaluator.Variables = lnd;
                    // The evaluator reads the keyword "this" as its Context, never as a variable,
                    // so the grouped "this" members are handed to it as the Context too.
                    if (lnd.ContainsKey("this"))
                        evaluator.Context = lnd["this"];

                    //evaluate breakpoint condition
                    var condition = bp.Condition;
                    // An empty condition always fires; a false result or an evaluation error ends
                    // the hit with nothing sent.
                    if (!string.IsNullOrEmpty(condition))
                    {
                        try
                        {
                            var rc = evaluator.Evaluate<bool>(condition);
                            Logging.LogMessage(LogLevel.Debug, string.Format("hit condition {0} {1}", condition, rc.ToString()));
                            if (!rc)
                                return;
                        }
                        catch (Exception ex)
                        {
                            Logging.LogMessage(LogLevel.Error, "breakpoint condition check failed!", ex.Message, ex.StackTrace);
                            return;
                        }
                    }

                    //evaluate named watches
                    var watches = bp.Watches;
                    var namedWatchValues = new Dictionary<Watch, object>();
                    // All watches use the same evaluator; one that throws is logged and left out
                    // while the others are kept.
                    if (watches != null && watches.Count > 0)
                    {
                        foreach (var w in watches)
                        {
                            var statement = w.Statement;
                            if (!string.IsNullOrEmpty(statement))
                            {
                                try
                                {
                                    var watchValue = evaluator.Evaluate(statement);
                                    Logging.LogMessage(LogLevel.Debug, string.Format("hit named watch {0} {1}", statement, watchValue.ToString()));
                                    namedWatchValues.Add(w, watchValue);

                                }
                                catch (Exception ex)
                                {
                                    Logging.LogMessage(LogLevel.Error, "breakpoint named watch evaluation failed!", ex.Message, ex.StackTrace);
                                }
                            }
                        }
                    }

                    string logMessage = null;

                    // log_point goes through ProcessLogpoint, which may add placeholder values to
                    // namedWatchValues; no_frame leaves out frames and locals but still expands
                    // watch values; any other type gets a full snapshot.
                    switch (bp.Type)
                    {
                        case "log_point":
                            ts_file = ProcessLogpoint(bp, namedWatchValues, localVars, st, evaluator, out logMessage);
                            break;
                        default:
                            var skipVariables = bp.Type == "no_frame";
                            ts_file = CreateSnapshot(bp, namedWatchValues, null, localVars, st,
                                new SnapshotFilter(skipVariables, skipVariables, false));
                            break;
                    }

                    Logging.LogMessage(LogLevel.Information, "hit generated");

                    // Posting runs on its own task, so this returns before the upload ends. The
                    // suppressed count is reset only after CreateSnapshot has copied it into the
                    // breakpoint's args.
                    AsyncPostFile(ts_file, bp, logMessage);
                    bp.SetSuppressedCount(0);
                }
                catch (Exception ex)
                {
                    Logging.LogMessage(LogLevel.Error, "hit", ex.Message, ex.StackTrace);
                }
                finally
                {
                    firing.Value = false;
                }
            }
            else
                Logging.LogMessage(LogLevel.Debug, "hit - skipping as we are already firing");
        }

        /// <summary>
        /// Fills the payload in a fixed order: named watches, then stack frames, then the
        /// breakpoint description. Since all share one TSContext, a simple value first recorded for
        /// a watch is reused by id when the same value shows up among the locals. A null stack or
        /// filter throws to the caller; other failures are logged and the partly filled file is
        /// returned, or null if creating the context failed.
        /// </summary>
        private static TSFile CreateSnapshot(IBreakpoint bp, Dictionary<Watch, object> watches,
            string logMessage,
            List<Variable> localVars,
            NVStackTrace stack,
            SnapshotFilter ssf)
        {
            TSFile ts_file = null;

            if (stack == null) throw new Exception("stack is null");
            if (ssf == null) throw new Exception("filter is null");

            try
            {
                var ctx = new TSContext(bp);

                ts_file = new TSFile() {Log_msg = logMessage};
                var uptime = Helpers.GetSystemUpTime();

                // System uptime multiplied by 1000 and converted to a long.
                ts_file.Ts = Convert.ToInt64(uptime * 1000);

                //named watches
                {
                    if (watches != null && watches.Count > 0)
                    {
                        // The catch surrounds the whole loop, so one failing watch also stops the
                        // watches after it.
                        try
                        {
                            foreach (var w in watches)
                            {
                                ProcessNamedWatches(ts_file, w, ssf, ctx);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.LogMessage(LogLevel.Warning, "create Failed to process named watches", ex.Message, ex.StackTrace);
                        }
                    }
                }

                //stack trace
                {
                    if (!ssf.SkipStack)
                    {
                        foreach (NVStackFrame sf in stack.Frames)
                        {
                            // Every frame is added, but ProcessStackTrace attaches locals only to
                            // the frame at depth 0.
                            ProcessStackTrace(ts_file, sf, localVars, ssf, ctx);
                        }
                    }
                }

                //breakpoint
                {
                    if (bp != null)
                    {
                        try
                        {
                            ProcessBreakpoint(ts_file, bp);
                        }
                        catch (Exception ex)
                        {
                            Logging.LogMessage(LogLevel.Warning, "create Failed to process breakpoint", ex.Message, ex.StackTrace);
                        }
                    }
                }
                // See TSContext.Clear; this is skipped when an exception reaches the outer catch.
                ctx.Clear();
            }
            catch (Exception ex)
            {
                Logging.LogMessage(LogLevel.Warning, "create Failed to generate event snapshot", ex.Message, ex.StackTrace);
            }

            return ts_file;
        }

        //post file to API
        private static void PostFile(TSFile file, IBreakpoint bp, string log_msg)
        {
            // Puts the breakpoint and workspace ids in the query string as they are and
            // URL-encodes only the log message. It blocks on the response with Result, holding
            // only the thread of the task started by AsyncPostFile. A missing or non-success
            // response becomes an exception that is logged with any other failure, without a
            // retry; a null file sends nothing.
            if (file != null)
            {
                string sessionId = NV.SessionId;
                try
                {
                    string snapshotAPI_URL = ClientSettings.GetContextUrl() + "?breakpoint_id=" + bp.BreakpointId + "&workspace_id=" + bp.WorkspaceId;

                    if(!string.IsNullOrEmpty(log_msg))
                        snapshotAPI_URL = snapshotAPI_URL + "&log_msg=" + System.Web.HttpUtility.UrlEncode(log_msg);

                    var resp = Helpers.PostJsonObject(file, snapshotAPI_URL, sessionId, ClientSettings.Api_key).Result;
                    if (resp == null || !resp.IsSuccessStatusCode)
                        throw new Exception(string.Format("Failed to POST snapshot data. Status Code: {0}", resp?.StatusCode));
                    
                }
                catch (Exception ex)
                {
                    Logging.LogMessage(LogLevel.Error, ex.Message, "", ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// The task is started and never awaited; PostFile logs its own errors.
        /// </summary>
        private static void AsyncPostFile(TSFile file, IBreakpoint bp, string log_msg)
        {
            var t = new System.Threading.Tasks.Task(() => { PostFile(file, bp, log_msg); });
            t.Start();
        }

        /// <summary>
        /// Copies the frame's location into a TSStackFrame and adds it to the owner. Locals go only
        /// to the depth-0 frame, ordered by Id, each passed to ProcessVariable with the owner cast
        /// to TSFile as holder of lookup items. A failing variable, a failed cast included, is
        /// logged and skipped, and the frame is still added.
        /// </summary>
        public static void ProcessStackTrace(ITSStackTrace objectToAdd, NVStackFrame sf, List<Variable> localVars, SnapshotFilter ssf, TSContext context)
        {
            var ts_sf = new TSStackFrame();

            try
            {
                //we don't send ID of the stack frames as they are irrelevant for the UI and we don't want multiple identical frames in a single snapshot
                ts_sf.Classname = sf.ClassName;
                ts_sf.Methodname = sf.MethodName;
                ts_sf.Linenumber = sf.LineNumber;
                ts_sf.Filename = sf.FileName;
                ts_sf.Depth = sf.Depth;

                if (!ssf.SkipVariables)
                {
                    if (ts_sf.Depth == 0)
                    {
                        ts_sf.Variables = new List<TSVariable>();
                        foreach (var vr in localVars.OrderBy(x => x.Id))
                        {
                            try
                            {
                                ProcessVariable(ts_sf, (TSFile)objectToAdd, vr, ssf, context);
                            }
                            catch (Exception ex)
                            {
                                Logging.LogMessage(LogLevel.Warning, string.Format("create Failed to process variable {0} for stack frame {1}", vr.Name, sf.ToString()), ex.Message, ex.StackTrace);
                            }
                        }
                    }
                }

                objectToAdd.AddStackTrace(ts_sf);
            }
            catch (Exception ex)
            {
                Logging.LogMessage(LogLevel.Warning, string.Format("create failed to process stack frame {0}", sf.ToString()), ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Nothing is added once VarCount reaches MaxVariables. A simple value whose text is
        /// already in VarMap reuses that id and gets no new lookup item: two int locals both 42
        /// give one lookup item, the second variable pointing at the first's id. Any other value
        /// gets a new id, is counted, and has its lookup item and children built.
        /// </summary>
        private static void ProcessVariable(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, Variable vr, SnapshotFilter ssf, TSContext context)
        {
            if (context.VarCount >= context.MaxVariables)
                return;

            TSVarLookupItem vli = null;
            TSVariable tsvr = new TSVariable() { Name = !string.IsNullOrEmpty(vr.Name) ? vr.Name : null };

            var vrid = CheckVariableValue(vr.Value, context);
            if (vrid != 0)
            {
                tsvr.Id = vrid;
            }
            else
            {
                tsvr.Id = Variable.GenerateId();
                context.VarCount++;
                vli = ProcessVarLookup(objectToAdd, mainObjectToAdd, vr, tsvr, ssf, context);
            }
            try
            {
                AddVariableToObject(objectToAdd, mainObjectToAdd, vr, tsvr, vli, context);
            }
            catch (Exception ex)
            {
                Logging.LogMessage(LogLevel.Error, "ProcessVariable - add variable to object", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the id already recorded for a simple-typed value, matched by its ToString text,
        /// or 0 when the value is null, not simple, not yet seen, or the check throws; non-simple
        /// objects are never shared this way.
        /// </summary>
        private static int CheckVariableValue(object value, TSContext context)
        {
            var id = 0;
            try
            {
                //if it is a simple type we check if the variable exists as we may have copies of the data
                //in the object as fields and we do not want to get them multiple times
                var found = false;
                if (value != null)
                {
                    Type varType = value.GetType();
                    if (varType != null)
                        found = Helpers.IsSimpleType(varType);
                }
                if (found)
                {
                    id = value != null && context.VarMap.Count != 0 && context.VarMap.ContainsKey(value.ToString()) ? context.VarMap[value.ToString()] : 0;
                }
            }
            catch (Exception ex)
            {
                Logging.LogMessage(LogLevel.Error, "CheckVariableValue - getting id of the variable", ex.Message, ex.StackTrace);
            }
            return id;
        }

        /// <summary>
        /// A given vr.Hash wins; otherwise GetHashCode is used, and 0, whether returned or caused
        /// by an exception, means no hash. Strings are trimmed to MaxStringLength while other
        /// values' text is kept whole, and a throwing ToString gives "Unknown value". A null value
        /// gets no text, hash, map entry or children.
        /// </summary>
        private static TSVarLookupItem ProcessVarLookup(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, Variable vr, TSVariable tsvr, SnapshotFilter ssf, TSContext context)
        {
            var vli = new TSVarLookupItem { Id = tsvr.Id, Type = vr.Type };
            int hash;
            try
            {
                hash = vr.Value != null ? vr.Value.GetHashCode() : 0;
            }
            catch (Exception)
            {
                hash = 0; //in some cases custom GetHashCode() implementation may throw exeptions for example when trying to hash a null
            }

            if (vr.Value != null)
            {
                try
                {
                    vli.Value = vr.Value is string ? TrimByContext(vr.Value.ToString(), context) : vr.Value.ToString();
                }
                catch
                {
                    vli.Value = "Unknown value"; //in some cases custom ToString() implementation may throw exeptions
                }

                vli.Hash = vr.Hash ?? (hash != 0 ? hash.ToString() : null);
                // Later simple values with the same text reuse this id; a repeated text replaces
                // the earlier entry.
                context.VarMap[vli.Value] = vli.Id;
                if (!ssf.SkipChildren)
                    ProcessChildren(vli, mainObjectToAdd, vr.Value, ssf, context);
            }

            return vli;
        }

        /// <summary>
        /// A non-static class-scope variable is renamed to the part after "this.", so
        /// "Shop.Cart.this.total" becomes "total", and attached as a member of a "this" variable
        /// whose lookup item carries the class type. Everything else, including class variables
        /// whose IsStatic is null or true, is added straight to objectToAdd with its lookup item,
        /// if any.
        /// </summary>
        private static void AddVariableToObject(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, Variable vr, TSVariable variable, TSVarLookupItem vli, TSContext context)
        {
            var giveBackAdded = false;

            if (vr.Scope == VariablesScope.Class)
            {
                if (vr.IsStatic.HasValue && !vr.IsStatic.Value)
                {
                    //for the class variables that are not static we need to create 'this' node and
                    //add non-static class variables as a member (field/property) of the class object 

                    //cutting unneccessary namespace path and type from the variable name
                    variable.Name = variable.Name.Substring(variable.Name.IndexOf("this.") + "this.".Length);

                    //we get or create 'this' variable for adding current variable
                    var thisvr = objectToAdd.GetVariable("this");
                    // The first such member creates "this" with a new id and a lookup item typed
                    // and valued by ClassType, registered in VarMap and counted. The limit is
                    // checked before and after, so when creating "this" passes the limit, the
                    // member and its lookup item are dropped.
                    if (thisvr == null)
                    {
                        if (context.VarCount > context.MaxVariables)
                            return;

                        {
                            var thisID = Variable.GenerateId();
                            //creating new lookup item for the object
                            var lookupItem = new TSVarLookupItem { Type = vr.ClassType, Value = vr.ClassType, Hash = string.IsNullOrEmpty(vr.ClassType) ? null : vr.ClassType.GetHashCode().ToString(), Id = thisID };
                            context.VarCount++;
                            context.VarMap[lookupItem.Value] = lookupItem.Id;

                            //creating new 'this' variable and linking it to the lookup item
                            var thisVariable = new TSVariable { Id = thisID, Name = "this" };

                            //linking this variable to the object
                            objectToAdd.AddVariable(thisVariable);

                            //adding look-up item for the class object
                            mainObjectToAdd.AddVarLookupItem(lookupItem);
                            if (context.VarCount > context.MaxVariables)
                                return;

                            //adding variable as a member of the class object
                            lookupItem.AddVariable(variable);

                            //adding look-up item for the variable of non-static class member
                            if (vli != null)
                                mainObjectToAdd.AddVarLookupItem(vli);
                        }
                    }
                    else
                    {
                        // Later members attach to the existing "this" lookup item; if no item has
                        // that id, the member is dropped.
                        var lookupItem = mainObjectToAdd.GetLookupItemById(thisvr.Id);
                        if (lookupItem != null)
                        {
                            lookupItem.AddVariable(variable);
                            if (vli != null)
                                mainObjectToAdd.AddVarLookupItem(vli);
                        }
                    }
                    giveBackAdded = true;
                }
            }

            if (!giveBackAdded)
            {
                if (vli != null)
                    mainObjectToAdd.AddVarLookupItem(vli);

                objectToAdd.AddVariable(variable);
            }
        }

        /// <summary>
        /// Expands an object into the given lookup item. The walk stops at null, at simple types,
        /// at an object already on the current path (found with Equals, which ends cycles), and at
        /// MaxDepth: with 5, the fifth nested object is still expanded and the sixth is not. Only
        /// exact List&lt;T&gt; and Dictionary&lt;K,V&gt; get collection handling, arrays are
        /// enumerated, and every other type is walked by its fields. The finally pop keeps the path
        /// right after a failure.
        /// </summary>
        private static void ProcessChildren(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, object varValue, SnapshotFilter ssf, TSContext context)
        {
            if (varValue == null) return;

            Type t = varValue.GetType();

            if (context.Stack.Contains(varValue))
                return;

            if (context.Stack.Count >= context.MaxDepth || Helpers.IsSimpleType(t)) return;

            context.Stack.Push(varValue);
            try
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                {
                    ProcessList(objectToAdd, mainObjectToAdd, varValue, ssf, context);
                }
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    ProcessDictionary(objectToAdd, mainObjectToAdd, varValue, ssf, context);
                }
                else if (t.IsArray)
                {
                    ProcessArray(objectToAdd, mainObjectToAdd, varValue, ssf, context);
                }
                else
                {
                    ProcessFields(objectToAdd, mainObjectToAdd, varValue, ssf, context);
                }
            }
            catch (Exception e)
            {
                Logging.LogMessage(LogLevel.Error, "ProcessChildren Cannot process children", e.Message, e.StackTrace);
            }
            finally
            {
                context.Stack.Pop();
            }
        }

        /// <summary>
        /// Entries are named by index. With MaxCollectionSize 5 and [a, null, b, c, d, e], a is
        /// "0", the null takes index 1, b, c and d are "2" to "4", the count reaches 5 after d and
        /// e is dropped. The limit is checked only after a non-null entry, so a run of nulls is
        /// passed over in full.
        /// </summary>
        private static void ProcessList(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, object varValue, SnapshotFilter ssf, TSContext context)
        {
            var list = (IList)varValue;
            try
            {
                var listsz = 0;
                foreach (object entry in list)
                {
                    if (entry != null)
                    {
                        ProcessVariable(objectToAdd, mainObjectToAdd, new Variable { Name = listsz.ToString(), Value = entry, Type = entry.GetType().ToString() }, ssf, context);
                        // Null entries get no variable but keep their position.
                        if (++listsz >= context.MaxCollectionSize)
                        {
                            break;
                        }
                    }
                    else
                    {
                        listsz++;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogMessage(LogLevel.Error, string.Format("Can not process list {0}", objectToAdd.GetName()), e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Each entry goes in whole as a DictionaryEntry named by its index, so key and value show
        /// up only as its fields when children are expanded; there is no null check, and the walk
        /// stops after MaxCollectionSize entries.
        /// </summary>
        private static void ProcessDictionary(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, object varValue, SnapshotFilter ssf, TSContext context)
        {
            var dict = (IDictionary)varValue;
            try
            {
                var dictsz = 0;
                foreach (DictionaryEntry entry in dict)
                {
                    ProcessVariable(objectToAdd, mainObjectToAdd, new Variable { Name = dictsz.ToString(), Value = entry, Type = entry.GetType().ToString() }, ssf, context);
                    if (++dictsz >= context.MaxCollectionSize)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogMessage(LogLevel.Error, string.Format("Can not process dictionary {0}", objectToAdd.GetName()), e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Works like ProcessList over any array through IEnumerable; a multi-dimensional array is
        /// enumerated row by row with one running index, so a 2x3 array names its elements "0" to
        /// "5", cut to MaxCollectionSize.
        /// </summary>
        private static void ProcessArray(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, object varValue, SnapshotFilter ssf, TSContext context)
        {
            var array = (IEnumerable)varValue;
            try
            {
                var arrsz = 0;
                foreach (object entry in array)
                {
                    if (entry != null)
                    {
                        ProcessVariable(objectToAdd, mainObjectToAdd, new Variable { Name = arrsz.ToString(), Value = entry, Type = entry.GetType().ToString() }, ssf, context);
                        if (++arrsz >= context.MaxCollectionSize)
                        {
                            break;
                        }
                    }
                    else
                    {
                        arrsz++;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogMessage(LogLevel.Error, string.Format("Can not process array {0}", objectToAdd.GetName()), e.Message, e.StackTrace);
            }
        }
        
        /// <summary>
        /// Each instance field becomes a child named after the field. The type name is the declared
        /// one for simple fields and nulls, and the runtime one for other non-null values, so an
        /// object field holding a List&lt;int&gt; reports List`1. A field that cannot be read is
        /// logged and skipped.
        /// </summary>
        private static void ProcessFields(ITSVariable objectToAdd, ITSVarLookupItem mainObjectToAdd, object varValue, SnapshotFilter ssf, TSContext context)
        {
            try
            {
                // Walks up to System.Object, taking each type's own fields, because GetFields does
                // not return private fields declared on base types.
                for (var currentType = varValue.GetType(); currentType != null; currentType = currentType.BaseType)
                {
                    var bfs = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
                    var fieldInfos = currentType.GetFields(bfs);
                    if (fieldInfos == null || fieldInfos.Length == 0)
                        continue;
                    foreach (var field in fieldInfos)
                    {
                        if (!field.IsStatic)
                        {
                            try
                            {
                                var val = field.GetValue(varValue);
                                var tn = field.FieldType.Name;
                                if (!Helpers.IsSimpleType(field.FieldType) && val != null)
                                {
                                    tn = val.GetType().Name;
                                }
                                ProcessVariable(objectToAdd, mainObjectToAdd, new Variable { Name = field.Name, Value = val, Type = tn }, ssf, context);
                            }
                            catch (Exception e)
                            {
                                Logging.LogMessage(LogLevel.Error, "writeFields Cannot process field = " + field.Name, e.Message, e.StackTrace);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogMessage(LogLevel.Error, "ProcessFields Cannot process field", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// The watch becomes a TSWatch holding one variable named by its expression, its lookup
        /// items stored in the file; the watch is added only if that variable was added, which
        /// fails once the variable limit is reached.
        /// </summary>
        private static void ProcessNamedWatches(ITSNamedWatch objectToAdd, KeyValuePair<Watch, object> w, SnapshotFilter ssf, TSContext context)
        {
            var nw = w.Key;
            if (nw != null)
            {
                var tsNamedWatch = new TSWatch { Name = nw.Name, Expression = nw.Statement };
                ProcessVariable(tsNamedWatch, (TSFile)objectToAdd, new Variable { Name = nw.Statement, Value = w.Value, Type = w.Value?.GetType().ToString() }, ssf, context);
                if (tsNamedWatch.Variables != null && tsNamedWatch.Variables.Count > 0)
                    objectToAdd.AddWatch(tsNamedWatch);
            }
        }

        /// <summary>
        /// Watches become a name-to-statement map; a repeated watch name throws, so CreateSnapshot
        /// logs it and the file gets no breakpoint entry. Args are copied and given
        /// suppressed_count only when non-empty, and an existing suppressed_count key also throws.
        /// </summary>
        private static void ProcessBreakpoint(ITSBreakpoint objectToAdd, IBreakpoint bp)
        {
            TSBreakpoint bpToAdd = new TSBreakpoint
            {
                Breakpoint_id = bp.BreakpointId,
                Workspace_id = bp.WorkspaceId,
                Rel_path = bp.RelPath,
                Type = bp.Type,
                Line_no = bp.LineNumber,
                Condition = bp.Condition,
                Src_type = bp.SrcType
            };

            var watches = bp.Watches;
            if (watches != null && watches.Count > 0)
            {
                bpToAdd.Named_watches = new Dictionary<string, string>();
                foreach (var w in watches)
                {
                    bpToAdd.Named_watches.Add(w.Name, w.Statement);
                }
            }

            var args = bp.Args;
            if (args != null && args.Count > 0)
            {
                bpToAdd.Args = new Dictionary<string, string>(args);
                bpToAdd.Args.Add("suppressed_count", bp.SuppressedCount.ToString());
            }

            objectToAdd.AddBreakpoint(bpToAdd);
        }

        /// <summary>
        /// The template comes from arg log_msg and the level from arg log_level, falling back to
        /// ClientSettings.Log_level; an unparsable level logs at Information. On success the
        /// snapshot skips stack, variables and children, carrying only top-level watch values,
        /// including placeholder values from ParseLogMessage, and the breakpoint. If rendering
        /// throws with Snapshot_on_error set, a full snapshot is sent and the raw template is
        /// returned as the message.
        /// </summary>
        private static TSFile ProcessLogpoint(IBreakpoint bp, Dictionary<Watch, object> watches, List<Variable> localVars, NVStackTrace stack, ExpressionEvaluator evaluator, out string logMsgRes)
        {
            string logMessage = null;
            string logToSTD = bp.GetArg("log_to_std_out");
            Logging.InitLogPoint(logToSTD);

            var logMsg = bp.GetArg("log_msg");
            TSFile ts_file;
            try
            {
                logMessage = ParseLogMessage(logMsg, watches, evaluator);
                
                Logging.LogPointMessage(Enum.TryParse(bp.GetArg("log_level") ?? ClientSettings.Log_level.ToString(), out LogLevel result) ? result : LogLevel.Information, logMessage);
            }
            catch (Exception e)
            {
                if (ClientSettings.Log_on_error)
                {
                    Logging.LogMessage(LogLevel.Error, string.Format("[nerd.vision] Processing log message {0} failed!", logMsg), e.Message, e.StackTrace);
                }
                if (ClientSettings.Snapshot_on_error)
                {
                    ts_file = CreateSnapshot(bp, watches, logMessage, localVars, stack, new SnapshotFilter(false, false, false));
                    logMsgRes = logMsg;
                    return ts_file;
                }
            }
            // An empty rendering falls back to the template.
            logMsgRes = string.IsNullOrEmpty(logMessage) ? logMsg : logMessage;
            ts_file = CreateSnapshot(bp, watches, logMsgRes, localVars,stack, new SnapshotFilter(true, true, true));
            
            return ts_file;
        }

        /// <summary>
        /// Each distinct expression is also added to watches under the name "{expr}", which is how
        /// placeholder values reach the snapshot. An expression that throws or yields null leaves
        /// its placeholder as written: with a = 1 and b failing, "x={a} y={a} z={b}" becomes "x=1
        /// y=1 z={b}". Text without placeholders comes back unchanged.
        /// </summary>
        private static string ParseLogMessage(string logMsg, Dictionary<Watch, object> watches, ExpressionEvaluator evaluator)
        {
            List<string> sArray = logMsg.SubstringBetween("{", "}");
            if (sArray == null || sArray.Count == 0)
                return logMsg;

            var logVars = new Dictionary<string, string>();
            // A placeholder used more than once is evaluated once.
            foreach (var s in sArray.Distinct())
            {
                try
                {
                    var value = evaluator.Evaluate(s);
                    watches.Add(new Watch("{" + s + "}", s), value);
                    logVars.Add("{" + s + "}", value.ToString());
                }
                catch (Exception)
                {
                    logVars.Add("{" + s + "}", "{" + s + "}");
                }
            }

            // The non-greedy pattern matches each placeholder separately, assuming it yields the
            // same pieces as SubstringBetween.
            return Regex.Replace(logMsg, @"\{.*?\}", match => logVars[match.Value]);
        }
    }
}

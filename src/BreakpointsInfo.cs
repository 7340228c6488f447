/*
 * Reconciles a complete set of tracepoints with what is already patched, then patches the ones
 * that need it. SendBreakpointsForPatching first prunes Patcher.PatchMap under the shared lock and
 * unpatches methods left empty. It then sorts the set by line and sorts each tracepoint into one
 * of four cases: new, re-enabled after firing, still installed, or still patching. Only new and
 * re-enabled tracepoints go into the static Breakpoints list, which StartBreakpointsProcessing
 * walks to build a PatchInfo and run a Patcher for each. An empty set instead clears the map and
 * removes every patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CalnoLix 
{
    public class BreakpointsInfo
    {
        
        /// <summary>
        /// Work list for the current call only: it is replaced with a fresh list on every
        /// SendBreakpointsForPatching call and filled with the tracepoints
        /// StartBreakpointsProcessing will patch.
        /// </summary>
        private static List<IBreakpoint> _breakPoints = new List<IBreakpoint>();
        public static List<IBreakpoint> Breakpoints
        {
            get => _breakPoints; 
            private set => _breakPoints = value;
        }

        public static void SendBreakpointsForPatching(List<IBreakpoint> listOfBreakpoints)
        {
            var tempBreakpoints = listOfBreakpoints.OrderBy(x => x.LineNumber).ToList();
            _breakPoints = new List<IBreakpoint>();

            // Each set is complete: tracepoints absent from it leave the patch map, and methods left
            // with none are unpatched.
            lock (PatchInfo._lockObject)
            {
                foreach (var patched in Patcher.PatchMap.Values)
                    patched.RemoveAll((key, value) => !tempBreakpoints.Any(x => x.BreakpointId == key.BreakpointId));
                PatchHelperMethods.PerformMethodUnpatchAccordingToPatchMapInformation(PatchInfo.harmony, Patcher.PatchMap);
            }

            // An empty set skips the loop and goes to the else branch, which clears the whole map
            // and removes every patch.
            if (tempBreakpoints.Any())
            {
                // The foreach casts each IBreakpoint to Breakpoint, so every element must be a
                // Breakpoint or the cast throws.
                foreach (Breakpoint bp in tempBreakpoints)
                {
                    Logging.LogMessage(LogLevel.Trace, $"Processing Tracepoint: { bp}");
                    if (Patcher.PatchMap.Any())
                    {

                        // Finds the patched method whose map already holds a key with this id;
                        // when none does, the default pair has a null Key and the tracepoint
                        // counts as new.
                        var alreadyPatchedBP = Patcher.PatchMap.FirstOrDefault(x => x.Value.Keys.FirstOrDefault(y => y.BreakpointId == bp.BreakpointId) != null);
                        if (alreadyPatchedBP.Key != null)
                        {
                            // Fetches the stored key itself, because its IsPatched and IsPassed
                            // flags, not those of the incoming object, describe the installed
                            // patch.
                            var breakpointreference = Patcher.PatchMap.FirstOrDefault(x => x.Value.Keys.FirstOrDefault(y => y.BreakpointId == bp.BreakpointId) != null).Value.Keys.FirstOrDefault(z => z.BreakpointId == bp.BreakpointId);
                            if (breakpointreference != null)
                            {
                                var methodoffset = alreadyPatchedBP.Value[breakpointreference];
                                // An offset of -1 marks a line that could not be mapped to IL, so
                                // the tracepoint is not queued again.
                                if (methodoffset == -1)
                                {
                                    Logging.LogMessage(LogLevel.Trace, $"Tracepoint has invalid location: {breakpointreference}");  
                                    continue;
                                }
                                // TraceInfo sets IsPassed after the tracepoint fires, so a patched
                                // and passed tracepoint is queued again and its old entry is
                                // dropped from the method's map, letting a new patch install it.
                                if (breakpointreference.IsPatched && breakpointreference.IsPassed)
                                {
                                    // re-enable breakpoint
                                    Logging.LogMessage(LogLevel.Trace, $"Tracepoint has been reenabled: {breakpointreference}");
                                    if (!_breakPoints.Contains(bp))
                                    {
                                        _breakPoints.Add(bp);
                                    }

                                    alreadyPatchedBP.Value.Remove(bp);
                                    continue;
                                }
                                // Patched but not yet fired: the existing injection stays and
                                // nothing is queued.
                                if (breakpointreference.IsPatched && !breakpointreference.IsPassed)
                                {
                                    Logging.LogMessage(LogLevel.Trace, $"Tracepoint is still installed: {breakpointreference}");
                                    continue;
                                }
                                // Not marked patched yet; it is not queued, so it is not patched a
                                // second time.
                                if (!breakpointreference.IsPatched)
                                {
                                    Logging.LogMessage(LogLevel.Trace, $"Tracepoint still patching: {breakpointreference}");
                                    continue;
                                }
                            }
                            else
                            {
                                Logging.LogMessage(LogLevel.Trace, $"New Tracepoint: {bp}");
                                // Contains keeps a tracepoint from being queued twice when the
                                // incoming set repeats it.
                                if (!_breakPoints.Contains(bp))
                                {
                                    _breakPoints.Add(bp);
                                }
                            }
                        }
                        else
                        {
                            Logging.LogMessage(LogLevel.Trace, $"New Tracepoint: {bp}");
                            if (!_breakPoints.Contains(bp))
                            {
                                _breakPoints.Add(bp);
                            }
                        }
                    }
                    else
                    {
                        Logging.LogMessage(LogLevel.Trace, $"New Tracepoint: {bp}");
                        if (!_breakPoints.Contains(bp))
                        {
                            _breakPoints.Add(bp);
                        }
                    }
                }
                StartBreakpointsProcessing();
            }
            else
            {
                // The map is cleared as well as the patches, so TraceInfo finds no entry for any
                // tracepoint id afterwards.
                Patcher.PatchMap.Clear();
                PatchHelperMethods.UnpatchAll(PatchInfo.harmony);
            }
        }

        /// <summary>
        /// Patches each queued tracepoint: it resolves the class from the namespace and classname
        /// args, finds the class's PDB metadata, and hands a PatchInfo to a new Patcher.
        /// </summary>
        private static void StartBreakpointsProcessing()
        {
            if (_breakPoints.Any())
            {
                foreach (Breakpoint bp in _breakPoints)
                {
                    // Tracepoints without a namespace arg are skipped; one that has it must also
                    // carry classname, since First throws when no key matches.
                    if (!bp.Args.ContainsKey("namespace"))
                    {
                        continue;
                    }

                    var nameSpace = bp.Args.First(x => x.Key == "namespace").Value;
                    var className = bp.Args.First(x => x.Key == "classname").Value;

                    var currType = PatchHelperMethods.InitializeAssemblyType(nameSpace, className);
                    if (currType != null)
                    {
                        // Before patching, we should verify that it's valid,
                        // because if we're using the agent to verify a breakpoint
                        // even if invalid location we still create a breakpoint
                        Dictionary<string, System.Reflection.Metadata.MetadataReaderProvider> pdbFileAndMetaDataReaderProvider = PatchHelperMethods.GetPdbFileAndMetaDataReaderProviderFromAssemblyType(currType);

                        // A type for which no PDB information is returned is skipped without a log
                        // message.
                        if(pdbFileAndMetaDataReaderProvider != null)
                        {
                            // Only the first PDB file and reader provider in the returned
                            // dictionary are used; the tracepoint and its line travel with the
                            // PatchInfo, and TargetMethodName stays empty.
                            PatchInfo patchInfo = new PatchInfo
                            {
                                SourceFile = bp.getFilename(),
                                Type = currType,
                                PdbFile = pdbFileAndMetaDataReaderProvider.Keys.First(),
                                Module = PatchHelperMethods.GetModuleFromAssemblyType(currType),
                                metadataReaderProvider = pdbFileAndMetaDataReaderProvider.Values.First(),
                                LineNumber = bp.LineNumber,
                                TargetMethodName = "",
                                currentBreakpoint = bp
                            };
                            new Patcher(patchInfo).DoPatch();
                        }
                    }
                    else
                    {
                        Logging.LogMessage(LogLevel.Warning, "Type initialization error: type is null");
                    }
                }
            }
        }
    }
}

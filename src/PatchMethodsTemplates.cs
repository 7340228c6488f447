/*
 * Rewrites the IL of a patched method so that each tracepoint recorded in Patcher.PatchMap calls
 * TraceInfo.GetTraceInfo at its IL offset. The transpiler walks the original instructions and
 * tracks their byte offset with TranspilerHelperMethods.GetSize. Before an instruction whose
 * offset matches, it emits code that pushes the tracepoint id, this or null, an object array of
 * the arguments, and an object array of the locals listed in MethodLocalVariable.LocalVariables.
 * The static branchToInstruction field moves branch labels from the original instruction onto the
 * first injected one, so jumps to that line run the tracepoint call too.
 */
using HarmonyLib;
using CalnoLix.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace CalnoLix
{
    public class PatchMethodsTemplates
    {
        /// <summary>
        /// Pending labels shared with TranspilerHelperMethods.NewCodeInstruction: set once per
        /// injected call, then consumed and reset to a default pair by the first instruction that
        /// call creates.
        /// </summary>
        internal static KeyValuePair<CodeInstruction, List<Label>> branchToInstruction = new KeyValuePair<CodeInstruction, List<Label>>();

        /// <summary>
        /// Injects, before each instruction whose IL byte offset matches a breakpoint offset, a
        /// call to GetTraceInfo(id, this, argsArray, localsArray) for every breakpoint at that
        /// offset, so breakpoints that share a line each fire with their own id.
        /// </summary>
        public static IEnumerable<CodeInstruction> CalnoLixTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            // Byte offset of the current original instruction; only original instructions advance
            // it, so it stays comparable with the offsets stored in PatchMap.
            var offset = 0;
            // Methods missing from PatchMap, or with an empty map, get their instructions back
            // unchanged (see the end of this method).
            if (Patcher.PatchMap.TryGetValue(original, out var breakpointOffsets))
            {
                if(breakpointOffsets.Count > 0)
                {
                    var parameters = original.GetParameters();

                    foreach (var instruction in instructions)
                    {
                        // The offset is -1 if the line provided by the user cannot be evaluated
                        // (blank lines, in-line comments), so such breakpoints never match.
                        foreach (var breakPointId in breakpointOffsets.Where(x => x.Value == offset).Select(x => x.Key.BreakpointId).ToList())
                        {
                            // Takes the labels of the instruction about to be preceded, so the
                            // Ldstr emitted next carries them and branches that target this line
                            // land on the tracepoint call.
                            branchToInstruction = TranspilerHelperMethods.ExtractPossibleLabel(instruction);

                            // For instance methods argument slot 0 is this, so parameters start at
                            // slot 1; for static methods numberOfParameters drops by one instead,
                            // so the Dup check below still stops at the last element.
                            var parameterIndex = 0;
                            var numberOfParameters = parameters.Count();
                            var intToEvalStack = 0;

                            // Locals come from the list stored for this breakpoint id whenever the
                            // shared table has any entries; otherwise the empty list leads to a
                            // null locals argument.
                            var locals = CalnoLix.Entities.MethodLocalVariable.LocalVariables.Any() ? CalnoLix.Entities.MethodLocalVariable.LocalVariables[breakPointId] : new List<MethodLocalVariable>();
                            var localIndex = 0;
                            var numberOfLocals = locals.Count();
                            var intToEvalStackLocal = 0;

                            // Pushes the four arguments of GetTraceInfo in order: the id string,
                            // this or null, the parameter array or null, and the locals array or
                            // null.
                            yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldstr, offset, breakPointId);
                            if (original.IsStatic == false)
                            {
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldarg_0, offset);
                                parameterIndex++;
                            }
                            else
                            {
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldnull, offset);
                                numberOfParameters--;
                            }

                            // store parameters to build up eval stack
                            if (parameters.Any())
                            {
                                // create array of Objects to store parameters
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldc_I4_S, offset, parameters.Count());
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Newarr, offset, typeof(object));
                                // Dup keeps a reference to the array for the next Stelem_Ref,
                                // which consumes the array, the index and the value.
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Dup, offset);

                                foreach (var pi in parameters)
                                {
                                    yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldc_I4_S, offset, intToEvalStack);
                                    // parameterIndex is the argument slot and intToEvalStack is
                                    // the array index; in instance methods they differ by one.
                                    yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldarg_S, offset, parameterIndex);
                                    // box value types
                                    if (pi.ParameterType.IsValueType)
                                    {
                                        // Value types are boxed so that Stelem_Ref stores an
                                        // object reference into the object array.
                                        yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Box, offset, pi.ParameterType);
                                    }
                                    yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Stelem_Ref, offset);
                                    // Dup is emitted after every element but the last, leaving one
                                    // array reference as the argument. For an instance method with
                                    // two parameters, 1 < 2 adds a Dup and 2 < 2 does not; for a
                                    // static method with two, the checks are 0 < 1, then 1 < 1.
                                    if (parameterIndex < numberOfParameters)
                                    {
                                        yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Dup, offset);
                                    }

                                    intToEvalStack++;
                                    parameterIndex++;
                                }
                            }
                            else
                            {
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldnull, offset);
                            }

                            if (locals.Any())
                            {
                                // create array of Objects to store locals
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldc_I4_S, offset, locals.Count());
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Newarr, offset, typeof(object));
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Dup, offset);

                                foreach (var mlv in locals)
                                {
                                    yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldc_I4_S, offset, intToEvalStackLocal);
                                    // Each local is loaded from its own slot index, as the PDB gives
                                    // it; the array keeps list order.
                                    yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldloc_S, offset, mlv.Index);
                                    // box value types
                                    if (mlv.Type.IsValueType)
                                    {
                                        yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Box, offset, mlv.Type);
                                    }
                                    yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Stelem_Ref, offset);
                                    // The same last-element rule applies to locals: with three
                                    // locals, Dup follows indexes 0 and 1 only.
                                    if (localIndex < numberOfLocals - 1)
                                    {
                                        yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Dup, offset);
                                    }

                                    intToEvalStackLocal++;
                                    localIndex++;
                                }
                            }
                            else
                            {
                                yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Ldnull, offset);
                            }

                            // GetTraceInfo returns void, so after the call the stack is as it was
                            // before the injected code, and the original instruction runs
                            // unchanged.
                            yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Call, offset, TraceInfo.GetTraceInfoCallBack);
                            yield return TranspilerHelperMethods.NewCodeInstruction(OpCodes.Nop, offset);
                        }
                        // The original instruction follows all injected calls for its offset.
                        yield return instruction;
                        // For example, ldarg.0 at offset 0 adds 1 and ldstr at offset 1 adds 5, so
                        // the next instruction sits at offset 6.
                        offset += TranspilerHelperMethods.GetSize(instruction);
                    }
                }
            }
            // This check also runs after a rewrite, but it yields only when the method had no map
            // entry (breakpointOffsets stays null) or an empty one, so instructions are not
            // returned twice.
            if (breakpointOffsets == null || breakpointOffsets.Count == 0)
            {
                foreach (var instruction in instructions)
                    yield return instruction;
            }
        }
    }
}

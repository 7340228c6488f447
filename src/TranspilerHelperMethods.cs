using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CalnoLix
{
    public static class TranspilerHelperMethods
    {
        /// <summary>
        /// A pending label from ExtractPossibleLabel is attached to the first instruction created
        /// afterwards, and the pending slot is then reset.
        /// </summary>
        internal static CodeInstruction NewCodeInstruction(OpCode opcode, int offset, object operand = null)
        {
            // For some reason there is no constructory for CodeInstruction that takes a Label and an object
            var ret = new CodeInstruction(opcode, operand);
            // A label is pending when ExtractPossibleLabel found one; a default pair has no Key.
            // AddLabelsToInstruction only sets labels when the new instruction has none.
            if (PatchMethodsTemplates.branchToInstruction.Key != null)
            {
                ret = AddLabelsToInstruction(ret);
                PatchMethodsTemplates.branchToInstruction = new KeyValuePair<CodeInstruction, List<Label>>();
            }

            return ret;
        }

        /// <summary>
        /// Returns the instruction with its label list, or a default pair when it has no labels or
        /// the field cannot be read.
        /// </summary>
        internal static KeyValuePair<CodeInstruction, List<Label>> ExtractPossibleLabel(CodeInstruction instruction)
        {
            KeyValuePair<CodeInstruction, List<Label>> retVal = new KeyValuePair<CodeInstruction, List<Label>>();
            // So there's no way to have a Tracepoint fire in the
            // middle of a C# line when we're in IL code
            // The Labels that we capture here are most likely used to know
            // where to go on a break and continue statement or we had an if/else condition
            // or a while or for loop
            // In order for us to trigger a Tracepoint one line 123 we need to inject
            // our breakpoint trigger before the Label is mentioned. Otherwise it'll completely
            // ignore any Tracepoint we add
            //
            // In short:
            //                          if(x == 5)
            //                              x = 6;
            //                          else 
            //                              x = 8;
            // Let's say that the code above NEEDS to fire a TracePoint at "BreakOnMe"
            // and it is at the end of the method.
            // The IL code would look close to the following:
            //                  loadLocal x
            //                  5
            //                  comparison
            //                  if_not_branch myfunciun.label0
            //                  6
            //                  storeLocal x
            //                  branch myfunciun.label1
            // myfunciun.label0:
            //                  8
            //                  storeLocal x
            // myfunciun.label1:
            //                  breakOnMe  <--- we need to TracePoint here
            //                  return
            //
            // if we put our little breakpoint right before label1 the code will work perfectly
            Type t = instruction.GetType();
            if (t == null)
            {
                return retVal;
            }

            FieldInfo fi = t.GetField("labels");
            if (fi == null)
            {
                return retVal;
            }

            var listOfLabels = fi.GetValue(instruction);
            if (listOfLabels == null)
            {
                return retVal;
            }

            if ((listOfLabels as List<Label>).Any())
            {
                retVal = new KeyValuePair<CodeInstruction, List<Label>>(instruction, listOfLabels as List<Label>);
            }

            return retVal;
        }

        internal static CodeInstruction AddLabelsToInstruction(CodeInstruction instruction)
        {
            Type t = instruction.GetType();

            FieldInfo fi = t.GetField("labels");
            var tempLabels = fi.GetValue(instruction);
            if ((tempLabels as List<Label>).Any() == false)
            {
                fi.SetValue(instruction, PatchMethodsTemplates.branchToInstruction.Value);
            }

            return instruction;
        }

        /// <summary>
        /// Returns the encoded byte size of an instruction: the opcode size plus the operand size.
        /// Example: ldc.i4.s is 1 + 1 = 2 bytes, and a switch with 3 targets is 1 + (1 + 3) * 4 =
        /// 17 bytes.
        /// </summary>
        internal static int GetSize(CodeInstruction instruction)
        {
            var opc = instruction.opcode;
            var num = opc.Size;
            var operand = instruction.operand;
            switch (opc.OperandType)
            {
                case OperandType.InlineSwitch:
                    num += (1 + ((Array)operand).Length) * 4;
                    break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    num += 8;
                    break;
                case OperandType.InlineBrTarget:
                case OperandType.InlineField:
                case OperandType.InlineI:
                case OperandType.InlineMethod:
                case OperandType.InlineSig:
                case OperandType.InlineString:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                case OperandType.ShortInlineR:
                    num += 4;
                    break;
                // OperandType values not listed here, such as InlineNone, add no operand bytes.
                case OperandType.InlineVar:
                    num += 2;
                    break;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    num += 1;
                    break;
            }
            return num;
        }
    }
}

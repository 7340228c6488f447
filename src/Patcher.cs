/*
 * Maps a breakpoint's source line to a method and IL offset using PDB metadata. It records that
 * method's locals and parameters under the breakpoint id, then installs a Harmony transpiler on
 * the method. PatchMap is static and shared by every Patcher instance. DoPatch must run in order:
 * reader, line lookup, duplicate check, variable capture, then InjectPatch. InjectPatch records
 * the breakpoint, removes the method's existing patch and patches again, all under
 * PatchInfo._lockObject.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Reflection.Emit;
using CalnoLix.Entities;
using HarmonyLib;
using static CalnoLix.PatchHelperMethods;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Diagnostics;
using System.Linq;

namespace CalnoLix
{
	public class Patcher
	{
		internal readonly Type patcherType = typeof(PatchMethodsTemplates);
		public PatchInfo patchInfo;
		/// <summary>
		/// Holds, for each method that has been patched, the breakpoints placed in it, each paired
		/// with an int.
		/// </summary>
		public static Dictionary<MethodBase, Dictionary<Breakpoint, int>> PatchMap = new Dictionary<MethodBase, Dictionary<Breakpoint, int>>();
	
		public Patcher(PatchInfo patchInfo)
		{
			this.patchInfo = patchInfo;
		}

		internal void DoPatch()
		{
			MetadataReader metadataReader = null;
			MethodDefinitionHandle? methodDefinitionHandle = null;
			MethodBase pdbMethodBase = null;
			int offSet = 0;

            try
            {
				// Failure leaves metadataReader null, so DoPatch logs the error and does nothing
				// further.
				metadataReader = patchInfo.metadataReaderProvider.GetMetadataReader(MetadataReaderOptions.Default);
			}
			catch (Exception ex)
            {
				Logging.LogMessage(LogLevel.Error, "Compatible PDB not found!", ex.Message);
            }

			if(metadataReader != null)
            {
				// Produces the method handle, the MethodBase and the offset that belong to the
				// breakpoint's line.
				GetPointOffsetFromLineNumber(metadataReader, patchInfo.Module, patchInfo.currentBreakpoint, 
					patchInfo.SourceFile, out methodDefinitionHandle, out pdbMethodBase, out offSet);
				if (pdbMethodBase != null && methodDefinitionHandle != null)
				{
					if(PatchMap.ContainsKey(pdbMethodBase))
                    {
						// Returns early when this breakpoint is already recorded for the method,
						// so it is not captured or patched twice.
						if (PatchMap[pdbMethodBase].ContainsKey(patchInfo.currentBreakpoint) && PatchMap[pdbMethodBase].Where(x => x.Key.BreakpointId == patchInfo.currentBreakpoint.BreakpointId).Any())
							return;

					}
					List<MethodLocalVariable> localVariables = GetLocalVariablesFromMetadata(metadataReader, methodDefinitionHandle, pdbMethodBase, offSet);
					// Keeps only the first capture for each breakpoint id, because Dictionary.Add
					// throws on a duplicate key.
					if (!MethodLocalVariable.LocalVariables.ContainsKey(patchInfo.currentBreakpoint.BreakpointId))
					{
						MethodLocalVariable.LocalVariables.Add(patchInfo.currentBreakpoint.BreakpointId, localVariables);
					}

					List<MethodParameter> methodParameters = GetMethodParametersFromMetadata(pdbMethodBase);
					if (!MethodParameter.Parameters.ContainsKey(patchInfo.currentBreakpoint.BreakpointId))
					{
						MethodParameter.Parameters.Add(patchInfo.currentBreakpoint.BreakpointId, methodParameters);
					}

					InjectPatch(PatchInfo.harmony, pdbMethodBase, offSet);
				}
				else
					Logging.LogMessage(LogLevel.Warning, $"MethodBase or MethodDefinitionHandle for line {patchInfo.currentBreakpoint.LineNumber} are not found!");
			}
		}

		
		

		/// <summary>
		/// Performs the patching of a method transpiler
		/// </summary>
		public MethodInfo InjectPatch(Harmony harmonyInstance, MethodBase originalMethod, int offSet = 0)
		{
			lock (PatchInfo._lockObject)
			{
				MethodInfo methodInfoPatch = patcherType.GetMethod("CalnoLixTranspiler",
								  BindingFlags.Public | BindingFlags.Static);

				// Records the breakpoint before patching, so the map already holds it when Harmony
				// applies the transpiler.
				SetBreakpointAndOffsetToPatchMap(patchInfo.currentBreakpoint, originalMethod, offSet);

				// Removes the method's current patch first, so the Patch call below rebuilds the
				// patch rather than adding on top of it.
				PerformMethodUnpatch(harmonyInstance, originalMethod);

				try
				{
					// First throws if the breakpoint is missing, and the catch below handles that
					// the same way as a patch failure.
					PatchMap[originalMethod]
					.Keys
					.First(x => x.BreakpointId == patchInfo.currentBreakpoint.BreakpointId)
					.IsPatched = true;
					return harmonyInstance.Patch(
									 original: originalMethod,
									 prefix: null,
									 postfix: null,
									 transpiler: new HarmonyMethod(methodInfoPatch)
									 );
				}
				catch (Exception ex)
				{
					// Rolls the map back, so a failed breakpoint can be attempted again later
					// instead of being skipped as a duplicate.
					PatchMap[originalMethod].Remove(patchInfo.currentBreakpoint);
					Logging.LogMessage(LogLevel.Error, "Patching error:", ex.Message, ex.StackTrace);

				}
				// Reached only after a caught exception, so null tells the caller that patching
				// failed.
				return null;
			}
		}
	}
}

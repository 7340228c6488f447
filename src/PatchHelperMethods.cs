/*
 * Helpers that connect loaded types and their portable PDB debug data to Harmony transpiler
 * patches used for breakpoints. PDB metadata is opened per assembly and walked through
 * System.Reflection.Metadata: GetPointOffsetFromLineNumber maps a source file and line to a method
 * and IL offset, GetLocalVariablesFromMetadata then lists the locals in scope at that offset, and
 * the stack-frame method maps an IL offset back to file, line and column. Breakpoint offsets per
 * method are kept in the static Patcher.PatchMap, which the unpatch helpers read when deciding
 * which methods lose their transpilers. The Process methods append reflected values to one
 * Variable list and share a caller-owned running id passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using HarmonyLib;
using CalnoLix.Entities;

namespace CalnoLix
{
    public static class PatchHelperMethods
    {
        /// <summary>
        /// Resolves a type from a namespace and a class name. It returns null when either is null
        /// or empty, when no match is found, or when any lookup step throws. A direct Type.GetType
        /// call is tried first, which only succeeds when the assembly's name equals the namespace;
        /// otherwise the loaded assemblies are scanned.
        /// </summary>
        public static Type InitializeAssemblyType(string nameSpace, string className)
        {
            if (!string.IsNullOrEmpty(nameSpace) && !string.IsNullOrEmpty(className))
            {
                try
                {
                    // For nameSpace "A.B" and className "C" this asks for "A.B.C, A.B", that is,
                    // type A.B.C in an assembly named A.B.
                    var classType = Type.GetType(nameSpace + "." + className + ", " + nameSpace);

                    if (classType == null)
                    {
                        // Dynamic assemblies are skipped, as their ExportedTypes can throw and the
                        // catch below would end the whole lookup.
                        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic);
                        // Assemblies are checked in the order the AppDomain returns them, and the
                        // first exported type whose FullName matches wins. Only public types are
                        // exported, and a nested type's FullName uses '+', so a nested type cannot
                        // match a dotted namespace and class name.
                        foreach (var assembly in assemblies)
                        {
                            var types = assembly.ExportedTypes.ToList();
                            foreach (var type in types)
                            {
                                if (type.FullName.Equals(nameSpace + "." + className)) return type;
                            }
                        }
                    }
                    else return classType;
                }
                catch
                {
                    // Any exception ends the whole search with null rather than moving on to the
                    // next assembly. This includes one thrown by Type.GetType or while reading one
                    // assembly's exported types.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies each ParameterInfo of the method into a MethodParameter in declaration order, so
        /// list positions line up with the zero-based Position values. The return parameter is not
        /// part of GetParameters, and a parameterless method yields an empty list. HashCode is
        /// taken from the ParameterInfo object, not from any argument value.
        /// </summary>
        public static List<MethodParameter> GetMethodParametersFromMetadata(MethodBase mOriginal)
        {
            var methodParameters = new List<MethodParameter>();
            var parameterInfos = mOriginal.GetParameters();
            foreach (var parameter in parameterInfos)
            {
                methodParameters.Add(new MethodParameter
                {
                    IsLocal = parameter.IsLcid,
                    IsInput = parameter.IsIn,
                    IsOutput = parameter.IsOut,
                    IsOptional = parameter.IsOptional,
                    HasDefaultValue = parameter.HasDefaultValue,
                    DefaultValue = parameter.DefaultValue,
                    RawDefaultValue = parameter.RawDefaultValue,
                    IsRetVal = parameter.IsRetval,
                    Member = parameter.Member,
                    Token = parameter.MetadataToken,
                    MethodParameterAttributes = parameter.Attributes,
                    ParameterName = parameter.Name,
                    ParameterType = parameter.ParameterType,
                    Position = parameter.Position,
                    HashCode = parameter.GetHashCode()
                });
            }

            return methodParameters;
        }

        /// <summary>
        /// Walks the whole patch map and removes Harmony transpilers only from methods whose
        /// breakpoint dictionary has become empty. Methods that still hold any breakpoint keep
        /// their patches, and prefixes and postfixes are not touched.
        /// </summary>
        public static void PerformMethodUnpatchAccordingToPatchMapInformation(Harmony harmony,
            Dictionary<MethodBase, Dictionary<Breakpoint, int>> patchMap)
        {
            if (patchMap.Any())
            {
                foreach (var pair in patchMap)
                {
                    if (pair.Value.Count == 0)
                    {
                        // GetPatchInfo gives null for a method that was never patched, so such
                        // entries are skipped.
                        var patchInfo = PatchProcessor.GetPatchInfo(pair.Key);
                        if (patchInfo != null)
                        {
                            foreach (var patcher in patchInfo.Transpilers)
                            {
                                try
                                {
                                    // Each transpiler is removed on its own. A failing Unpatch is
                                    // logged and the loop goes on with the rest.
                                    harmony.Unpatch(pair.Key, patcher.PatchMethod);
                                }
                                catch (Exception e)
                                {
                                    Logging.LogMessage(LogLevel.Error, "Unpatching error:", e.Message, e.StackTrace);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the IL offset of a breakpoint for a method in Patcher.PatchMap, creating the
        /// per-method dictionary on first use. GetPointOffsetFromLineNumber stores an offset of -1
        /// here for a line at a forbidden position. The map entry is always replaced with a freshly
        /// built dictionary.
        /// </summary>
        public static void SetBreakpointAndOffsetToPatchMap(Breakpoint currentBreakpoint,
            MethodBase originalMethod, int offSet)
        {
            if (!Patcher.PatchMap.TryGetValue(originalMethod, out var patch))
            {
                patch = new Dictionary<Breakpoint, int>();
            }

            // A breakpoint is added only when no key with the same BreakpointId and LineNumber
            // exists. A repeat call therefore keeps the offset recorded first.
            if (
                !patch.Keys
                    .Where(x => x.BreakpointId == currentBreakpoint.BreakpointId &&
                                x.LineNumber == currentBreakpoint.LineNumber).Any())
                patch[currentBreakpoint] = offSet;

            // The dictionary is rebuilt by inserting its entries in ascending offset order. For
            // offsets 30, -1 and 12 the new dictionary is filled as -1, 12, 30, so a forbidden
            // breakpoint with -1 is inserted first.
            var orderedpatch = patch.OrderBy(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
            Patcher.PatchMap[originalMethod] = orderedpatch;
        }

        /// <summary>
        /// Appends one Class-scope Variable per field of currentType. With an instance, both
        /// instance and static fields are added; with thisObject null, only static fields are. Each
        /// added entry takes the current variableId and then increments it, so ids keep counting
        /// across calls that share the same counter.
        /// </summary>
        public static void ProcessClassFieldsToVariables(Type currentType,
            object thisObject, ref List<Variable> allVariables, ref int variableId)
        {
            // Fields whose names contain the auto-property backing-field marker are dropped here.
            // Those values are therefore listed once, through ProcessClassPropertiesToVariables.
            var fields = currentType.GetRuntimeFields().Where(x => !x.Name.Contains("k__BackingField")).ToList();
            foreach (var field in fields)
            {
                try
                {
                    // For a static field the target argument is ignored, so passing the Type still
                    // reads the value. For an instance field with no instance, GetValue on the
                    // Type throws and the catch skips the field.
                    var fieldValue = thisObject != null ? field.GetValue(thisObject) :
                        currentType != null ? field.GetValue(currentType) : null;
                    var hashCode = field.GetHashCode();
                    var fieldType = AccessTools.GetUnderlyingType(field);
                    var name = field.Name;
                    if (field.Name.Contains("k__BackingField"))
                        name = field.Name.Substring(1, field.Name.IndexOf('>') - 1);
                    var newName = string.Empty;
                    // Static fields are named after their declaring type. For example, a static
                    // field count in class Foo becomes "Foo.count", while an instance field
                    // becomes "this.count".
                    if (field.IsStatic)
                        newName = currentType.Name + "." + name;
                    else
                        newName = "this." + name;
                    if ((thisObject == null && field.IsStatic) || thisObject != null)
                    {
                        allVariables.Add(new Variable
                        {
                            Id = variableId,
                            Name = newName,
                            Value = fieldValue,
                            Hash = hashCode.ToString(),
                            Type = fieldType?.Name,
                            Scope = VariablesScope.Class,
                            IsStatic = field.IsStatic,
                            ClassType = currentType.Name
                        });
                        // The id only advances when an entry is added, so skipped or failing
                        // fields leave no gaps in the numbering.
                        variableId++;
                    }
                }
                catch (Exception)
                {
                    //ignore methods and undefined properties
                }
            }
        }

        /// <summary>
        /// Appends one Class-scope Variable per readable property. It uses the same
        /// instance-or-static rule, naming scheme and shared id counter as the field method. Static
        /// properties are read with the Type as target, which static getters ignore.
        /// </summary>
        public static void ProcessClassPropertiesToVariables(Type currentType,
            object thisObject, ref List<Variable> allVariables, ref int variableId)
        {
            var runtimeProps = currentType.GetRuntimeProperties();
            foreach (var prop in runtimeProps)
            {
                try
                {
                    // GetValue throws for indexers and for properties without a getter. Such
                    // properties are dropped by the catch, and the GetGetMethod(true) calls below,
                    // which also see non-public getters, rely on that.
                    var propertyValue = thisObject != null
                        ? prop.GetValue(thisObject)
                        : currentType != null
                            ? prop.GetValue(currentType)
                            : null;
                    var hashCode = prop.GetHashCode();
                    var propType = AccessTools.GetUnderlyingType(prop);
                    var newName = prop.Name;

                    // Whether a property is static is read from its getter, since PropertyInfo
                    // itself has no IsStatic. A static Count on class Foo is named "Foo.Count",
                    // and an instance one "this.Count".
                    if (prop.GetGetMethod(true).IsStatic)
                        newName = currentType.Name + "." + prop.Name;
                    else
                        newName = "this." + prop.Name;

                    if ((thisObject == null && prop.GetGetMethod(true).IsStatic) || thisObject != null)
                    {
                        allVariables.Add(new Variable
                        {
                            Id = variableId,
                            Name = newName,
                            Value = propertyValue,
                            Hash = hashCode.ToString(),
                            Type = propType?.Name,
                            Scope = VariablesScope.Class,
                            IsStatic = prop.GetGetMethod(true)
                                .IsStatic,
                            ClassType = currentType.Name
                        });
                        variableId++;
                    }
                }
                catch (Exception)
                {
                    //ignore methods and undefined properties
                }
            }
        }

        /// <summary>
        /// Lists fields through Harmony's Traverse as Parametar-scope variables. When thisObject
        /// has a field whose name contains the marker string, the values are read from the object
        /// stored in that field instead of from thisObject itself. Static-ness is looked up by
        /// reflection on the object whose fields are read; a name GetField cannot find counts as an
        /// instance field. Any field that throws is skipped without advancing variableId.
        /// </summary>
        public static void ProcessParametersFromAsyncMethod(Type currentType,
            object thisObject, ref List<Variable> allVariables, ref int variableId)
        {
            var trObject = Traverse.Create(thisObject);
            // Only the first matching field is followed, and only one level deep. In this branch,
            // the other fields of thisObject are not listed.
            if (trObject.Fields().Where(x => x.Contains("<>8__1")).Any())
            {
                var closureFieldName = trObject.Fields().Where(x => x.Contains("<>8__1")).First();
                var closure = trObject.Field(closureFieldName).GetValue();
                trObject = Traverse.Create(closure);
                var fieldNames = trObject.Fields();
                foreach (var subfield in fieldNames)
                {
                    try
                    {
                        var fieldValue = trObject.Field(subfield).GetValue();
                        var hashCode = trObject.Field(subfield).GetHashCode();
                        var valueType = trObject.Field(subfield).GetValueType();
                        var fieldInfo = closure.GetType().GetField(subfield,
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public |
                            BindingFlags.Static);
                        var isStaticField = false;
                        if (fieldInfo != null)
                            isStaticField = fieldInfo.IsStatic;
                        allVariables.Add(new Variable
                        {
                            Id = variableId,
                            Name = subfield,
                            Value = fieldValue,
                            Hash = hashCode.ToString(),
                            Type = valueType?.Name,
                            Scope = VariablesScope.Parametar,
                            IsStatic = isStaticField,
                            ClassType = currentType.Name
                        });
                        variableId++;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // Without that field, every field Traverse reports for thisObject is listed
                // directly.
                var fieldNames = trObject.Fields();
                foreach (var item in fieldNames)
                {
                    try
                    {
                        var fieldValue = trObject.Field(item).GetValue();
                        var hashCode = trObject.Field(item).GetHashCode();
                        var valueType = trObject.Field(item).GetValueType();
                        var fieldInfo = thisObject.GetType().GetField(item,
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public |
                            BindingFlags.Static);
                        var isStaticField = false;
                        if (fieldInfo != null)
                            isStaticField = fieldInfo.IsStatic;
                        allVariables.Add(new Variable
                        {
                            Id = variableId,
                            Name = item,
                            Value = fieldValue,
                            Hash = hashCode.ToString(),
                            Type = valueType?.Name,
                            Scope = VariablesScope.Parametar,
                            IsStatic = isStaticField,
                            ClassType = currentType.Name
                        });
                        variableId++;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Adds one Parametar-scope Variable per MethodParameter stored under breakpointId, pairing
        /// the n-th entry with parameters[n]. When parameters is null or empty, every value becomes
        /// 0. When the dictionary is non-empty, breakpointId must be one of its keys or the indexer
        /// throws. A non-empty parameters array must be at least as long as the stored list.
        /// </summary>
        public static void ProcessParametersToVariables(Dictionary<string, List<MethodParameter>> methodParameters,
            string breakpointId,
            object[] parameters, ref List<Variable> allVariables, ref int variableId)
        {
            if (methodParameters.Any())
            {
                var index = 0;

                foreach (var parameter in methodParameters[breakpointId])
                {
                    // With stored parameters (a, b), values {5, 7} and variableId n, a gets id n
                    // with value 5, b gets id n+1 with value 7, and variableId ends at n+2.
                    allVariables.Add(new Variable
                    {
                        Id = variableId,
                        Hash = parameter.HashCode.ToString(),
                        Name = parameter.ParameterName,
                        Type = parameter.ParameterType.ToString(),
                        Scope = VariablesScope.Parametar,
                        Value = parameters != null && parameters.Any() ? parameters[index] : 0
                    });
                    index++;
                    variableId++;
                }
            }
        }

        /// <summary>
        /// Uses the same pairing as ProcessParametersToVariables, but for locals stored under
        /// breakpointId and with Local scope. The n-th stored local takes locals[n], or 0 when
        /// locals is null or empty.
        /// </summary>
        public static void ProcessLocalVariablesToVariables(Dictionary<string, List<MethodLocalVariable>> localVariables,
            string breakpointId, object[] locals, ref List<Variable> allVariables, ref int variableId)
        {
            if (localVariables.Any())
            {
                var index = 0;

                foreach (var localVariable in localVariables[breakpointId])
                {
                    allVariables.Add(new Variable
                    {
                        Id = variableId,
                        Hash = localVariable.HashCode.ToString(),
                        Name = localVariable.Name,
                        Type = localVariable.Type.ToString(),
                        Scope = VariablesScope.Local,
                        Value = locals != null && locals.Any() ? locals[index] : 0
                    });
                    index++;
                    variableId++;
                }
            }
        }

        /// <summary>
        /// Collects the locals that the PDB's local scopes place around an IL offset.
        /// methodDefinitionHandle must have a value, or .Value throws. Each scope is tested with
        /// both ends inclusive, and every scope that covers the offset adds its locals, so nested
        /// scopes each contribute theirs.
        /// </summary>
        public static List<MethodLocalVariable> GetLocalVariablesFromMetadata(MetadataReader metadataReader,
            MethodDefinitionHandle? methodDefinitionHandle, MethodBase mOriginal, int offset)
        {
            var methodLocalVariables = new List<MethodLocalVariable>();
            var localScopes = metadataReader.GetLocalScopes(methodDefinitionHandle.Value);
            foreach (var localScopeHandle in localScopes)
            {
                var localScope = metadataReader.GetLocalScope(localScopeHandle);
                var startOffset = localScope.StartOffset;
                var endOffset = localScope.EndOffset;
                // For example, with an outer scope 0–64 and an inner one 8–32, offset 16 takes the
                // locals of both, while offset 40 takes only the outer scope's.
                if (offset >= startOffset && offset <= endOffset)
                {
                    var localVariables = localScope.GetLocalVariables();
                    foreach (var localVariableHandle in localVariables)
                    {
                        var lv = metadataReader.GetLocalVariable(localVariableHandle);
                        // The PDB gives the name and slot index, while the type and pinned flag
                        // come from the runtime method body's local with the same LocalIndex. The
                        // method body is fetched again for each local. Each PDB index needs a
                        // matching body local, since a null result throws on the next property
                        // read.
                        var locVar = mOriginal.GetMethodBody().LocalVariables
                            .FirstOrDefault(x => x.LocalIndex == lv.Index);
                        methodLocalVariables.Add(new MethodLocalVariable
                        {
                            Index = lv.Index,
                            Name = metadataReader.GetString(lv.Name),
                            Type = locVar.LocalType,
                            IsPinned = locVar.IsPinned,
                            LocVarString = locVar.ToString(),
                            HashCode = locVar.GetHashCode()
                        });
                    }
                }
            }

            return methodLocalVariables;
        }

        /// <summary>
        /// Decides whether a breakpoint line may not be patched. Lines before the method's first
        /// sequence point are always forbidden. The last line is forbidden only for public non-void
        /// methods whose names do not start with get_ or set_; other methods allow it.
        /// </summary>
        public static bool IsBreakpointOnForbiddenPosition(MethodBase originalMethod,
            int lineNumber, int firstPosStartLine, int lastPosEndLine)
        {
            if (lineNumber <= firstPosStartLine - 1)
                return true;

            var type = originalMethod.DeclaringType;
            if (type != null)
            {
                // The method is looked up again by name and parameter types, so an overloaded
                // name finds this overload. A non-public method gives null, in which case only the
                // first-line rule applies.
                var methodInfo = type.GetMethod(originalMethod.Name, originalMethod.GetParameters().Select(p => p.ParameterType).ToArray());
                if (methodInfo != null)
                {
                    var returnType = methodInfo.ReturnType;
                    var methodName = methodInfo.Name;
                    if (returnType != null && !methodName.StartsWith("get_") &&
                        !methodName.StartsWith("set_") && returnType != typeof(void)
                        && lineNumber > firstPosStartLine - 1 && lineNumber == lastPosEndLine)
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the assembly's manifest module, which can differ from type.Module in an assembly
        /// with several modules.
        /// </summary>
        public static Module GetModuleFromAssemblyType(Type type)
        {
            return type.Assembly.ManifestModule;
        }

        /// <summary>
        /// Opens the type's assembly file and asks the PE reader for its associated portable PDB.
        /// It returns a one-entry dictionary from PDB path to reader provider, or null when none is
        /// found or the attempt throws. The caller owns the returned provider and must dispose it.
        /// The assembly needs a file Location, and since opening it happens outside the try, a
        /// failure there propagates.
        /// </summary>
        public static Dictionary<string, MetadataReaderProvider> GetPdbFileAndMetaDataReaderProviderFromAssemblyType(
            Type type)
        {
            var isPortablePdb = false;

            using (var fs = File.OpenRead(type.Assembly.Location))
            using (var peReader = new PEReader(fs))
            {
                // Reading the metadata here, outside the try, makes an image without metadata
                // throw to the caller instead of being reported as a missing PDB.
                var _ = peReader.GetMetadataReader();
                try
                {
                    // The PE reader uses its debug directory to locate the PDB, and the callback
                    // opens candidate files from disk. fs.Name is passed as the assembly path the
                    // search starts from.
                    isPortablePdb = peReader.TryOpenAssociatedPortablePdb(fs.Name,
                        path => File.OpenRead(path), out var metadataReaderProvider, out var pdbPath);
                    if (isPortablePdb)
                        return new Dictionary<string, MetadataReaderProvider>
                        {
                            {pdbPath, metadataReaderProvider}
                        };
                    return null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Removes every transpiler on a single method, logging and continuing past each failure.
        /// Nothing happens for an unpatched method, and other patch kinds stay in place.
        /// </summary>
        public static void PerformMethodUnpatch(Harmony harmonyInstance, MethodBase originalMethod)
        {
            var patchInfo = PatchProcessor.GetPatchInfo(originalMethod);
            if (patchInfo != null)
            {
                foreach (var patcher in patchInfo.Transpilers)
                {
                    try
                    {
                        harmonyInstance.Unpatch(originalMethod, patcher.PatchMethod);
                    }
                    catch (Exception e)
                    {
                        Logging.LogMessage(LogLevel.Error, "Unpatching error:", e.Message, e.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Removes all patches registered under the owner id PatchInfo.patchId, across all methods.
        /// A failure is logged rather than thrown.
        /// </summary>
        public static void UnpatchAll(Harmony harmonyInstance)
        {
            try
            {
                harmonyInstance.UnpatchAll(PatchInfo.patchId);
            }
            catch (Exception e)
            {
                Logging.LogMessage(LogLevel.Error, "Unpatching all error: " + e.Message);
            }
        }

        /// <summary>
        /// Maps a stack frame to source file, line and column through the PDB of the frame method's
        /// declaring type, or of currentType when there is no declaring type. The outputs stay
        /// null, 0 and 0 when no PDB or reader is available, when no method debug record matches,
        /// or when no visible sequence point lies at or before the frame's IL offset.
        /// </summary>
        public static void GetMethodLineNumberColumnNumberAndFileNameFromStackFrame(StackFrame frame, Type currentType,
            out string sourceFile, out int sourceLine, out int sourceColumn)
        {
            sourceFile = null;
            sourceLine = 0;
            sourceColumn = 0;
            var stackFrameType = frame.GetMethod().DeclaringType;
            if (stackFrameType == null)
                stackFrameType = currentType;
            if (stackFrameType != null)
            {
                MetadataReaderProvider metadataReaderProvider = null;
                // The PDB is reopened and parsed on every call, and the provider returned here is
                // disposed when this method returns.
                var metaDataInfo = GetPdbFileAndMetaDataReaderProviderFromAssemblyType(stackFrameType);
                if (metaDataInfo != null)
                {
                    metadataReaderProvider = metaDataInfo.FirstOrDefault().Value;
                }
                using var pdbProvider = metadataReaderProvider;

                var assemblyModule = stackFrameType.Module;
                var mOriginal = frame.GetMethod();
                // GetILOffset returns -1 when the offset is unknown. Every sequence point then has
                // a larger offset, so the loop below breaks at once and the outputs keep their
                // defaults.
                var offset = frame.GetILOffset();
                MetadataReader metadataReader = null;
                try
                {
                    metadataReader = metadataReaderProvider?.GetMetadataReader(
                        MetadataReaderOptions.ApplyWindowsRuntimeProjections);
                }
                catch (Exception exc)
                {
                    Logging.LogMessage(LogLevel.Error, "Compatible PDB not found!", exc.Message);
                    return;
                }

                if (metadataReader == null)
                {
                    Logging.LogMessage(LogLevel.Error, "MeatadataReader is NULL!");
                    return;
                }

                // Each method debug record shares its row number with a method definition, so it
                // converts directly to a definition handle and token. The module resolves that
                // token to a MethodBase, which is compared with the frame's method.
                foreach (var methodDebugInformationHandle in metadataReader.MethodDebugInformation)
                {
                    var methodDebugInformation =
                        metadataReader.GetMethodDebugInformation(methodDebugInformationHandle);


                    var methodDefinitionHandle = methodDebugInformationHandle.ToDefinitionHandle();

                    var methodDefinitionHandleToken =
                        MetadataTokens.GetToken(methodDefinitionHandle);
                    // A token the module cannot resolve ends the whole search, not just this
                    // record.
                    var originalMethod = assemblyModule.ResolveMethod(methodDefinitionHandleToken);

                    if (originalMethod == null)
                    {
                        Logging.LogMessage(LogLevel.Error, "Target method not found");
                        return;
                    }

                    if (originalMethod == mOriginal)
                    {
                        if (!methodDebugInformation.SequencePointsBlob.IsNil)
                        {
                            var s = methodDebugInformation.GetSequencePoints();
                            SequencePoint? sPoint = null;

                            foreach (var sequencePoint in s)
                            {
                                if (sequencePoint.Offset > offset)
                                {
                                    break;
                                }

                                // HiddenLine is the start-line value the portable PDB format
                                // reserves for hidden sequence points, which map to no source
                                // line. Such points are skipped here so that the reported line is
                                // always a real one.
                                if (sequencePoint.StartLine != SequencePoint.HiddenLine) // Filter out hidden breakpoints
                                {
                                    sPoint = sequencePoint;
                                }
                            }


                            if (sPoint.HasValue)
                            {
                                sourceLine = sPoint.Value.StartLine;
                                sourceColumn = sPoint.Value.StartColumn;
                                sourceFile =
                                    metadataReader.GetString(
                                        metadataReader.GetDocument(sPoint.Value.Document).Name);
                                
                                return;
                            }

                            // Once the frame's method is found the search stops, whether or not a
                            // line was set.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the method and IL offset where a breakpoint line starts in a given source file. It
        /// walks every method debug record in metadata order and stops at the first visible
        /// sequence point whose file name and start line match. Outputs stay null, null and 0 when
        /// nothing matches. A forbidden line leaves them at those values too, but records the
        /// breakpoint with offset -1 in Patcher.PatchMap, which is how callers can tell the two
        /// cases apart.
        /// </summary>
        public static void GetPointOffsetFromLineNumber(MetadataReader metadataReader, Module assemblyModule,
            Breakpoint currentBreakpoint, string patchInfoSourceFile, out MethodDefinitionHandle? methodDefinitionHandle,
            out MethodBase originalMethod, out int offset)
        {
            methodDefinitionHandle = null;
            originalMethod = null;
            offset = 0;
            var isOffsetAndMethodFound = false;

            foreach (var methodDebugInformationHandle in metadataReader.MethodDebugInformation)
            {
                if (!isOffsetAndMethodFound)
                {
                    var methodDebugInformation =
                        metadataReader.GetMethodDebugInformation(methodDebugInformationHandle);


                    var mDefHandle = methodDebugInformationHandle.ToDefinitionHandle();

                    var methodDefinitionHandleToken =
                        MetadataTokens.GetToken(mDefHandle);
                    var mOriginal = assemblyModule.ResolveMethod(methodDefinitionHandleToken);

                    if (mOriginal != null)
                    {
                        if (!methodDebugInformation.SequencePointsBlob.IsNil)
                        {
                            var sequencePoints = methodDebugInformation.GetSequencePoints();

                            foreach (var sequencePoint in sequencePoints)
                            {
                                if (sequencePoint.StartLine != SequencePoint.HiddenLine) // Filter out hidden breakpoints
                                {
                                    var docName = Path.GetFullPath(
                                        metadataReader.GetString(
                                            metadataReader.GetDocument(sequencePoint.Document).Name));

                                    // Only the last '/'-separated segment of the requested path is
                                    // compared, with the document's file name. A file with the same
                                    // name in another folder can therefore match, and the first
                                    // method in metadata order wins.
                                    if (docName.Split('/', '\\').Last() == patchInfoSourceFile.Split('/').Last())
                                    {
                                        if (sequencePoint.StartLine == currentBreakpoint.LineNumber)
                                        {
                                            if (IsBreakpointOnForbiddenPosition(mOriginal, currentBreakpoint.LineNumber,
                                                sequencePoints.Where(x => x.IsHidden == false).First().StartLine,
                                                sequencePoints.Where(x => x.IsHidden == false).Last().EndLine))
                                            {
                                                Logging.LogMessage(LogLevel.Warning,
                                                    String.Format("Tracepoint Line {0} is at forbidden position!",
                                                        currentBreakpoint.LineNumber));
                                                PatchHelperMethods.SetBreakpointAndOffsetToPatchMap(currentBreakpoint,
                                                    mOriginal, -1);
                                                return;
                                            }

                                            methodDefinitionHandle = mDefHandle;
                                            originalMethod = mOriginal;
                                            // The offset is that of the first sequence point for
                                            // this line in this method, so a line with several
                                            // sequence points is patched where its earliest mapped
                                            // IL begins.
                                            offset = sequencePoint.Offset;
                                            isOffsetAndMethodFound = true;
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

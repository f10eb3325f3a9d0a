/*
 * Repairs a generated assembly by dropping type definitions that are marked nested but have no
 * declaring type. OrphanCount reads the raw metadata tables to count such types, and
 * RepairGeneratedAssembly does nothing when the count is zero. Otherwise it loads the module with
 * Mono.Cecil and has ValidateReferences throw if any kept type still points at one. It then writes
 * a temporary copy and recounts it. Only a copy with zero orphans replaces the original, after a
 * content-hashed backup is taken.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using Mono.Cecil;
using Mono.Cecil.Cil;
using ModuleDefinition = Mono.Cecil.ModuleDefinition;
using EventDefinition = Mono.Cecil.EventDefinition;
using FieldDefinition = Mono.Cecil.FieldDefinition;
using GenericParameter = Mono.Cecil.GenericParameter;
using GenericParameterConstraint = Mono.Cecil.GenericParameterConstraint;
using InterfaceImplementation = Mono.Cecil.InterfaceImplementation;
using MethodDefinition = Mono.Cecil.MethodDefinition;
using PropertyDefinition = Mono.Cecil.PropertyDefinition;
using TypeDefinition = Mono.Cecil.TypeDefinition;
using TypeReference = Mono.Cecil.TypeReference;
using TypeSpecification = Mono.Cecil.TypeSpecification;

namespace MoonDedicated;

[PatcherPluginInfo("moon.dedicated.loader", "Moon Dedicated Loader Compatibility", BuildVersion.Value)]
public sealed class LoaderCompatibility : BasePatcher
{
    /// <summary>
    /// Preloader entry: before the chainloader loads them, every generated interop assembly under
    /// BepInEx/interop with orphan nested types is repaired; clean ones are left untouched.
    /// </summary>
    public override void Initialize()
    {
        string interop = Path.Combine(Paths.BepInExRootPath, "interop");
        if (!Directory.Exists(interop)) { Log.LogWarning("No generated interop assemblies at " + interop); return; }
        foreach (string path in Directory.GetFiles(interop, "*.dll"))
        {
            try
            {
                int removed = RepairGeneratedAssembly(path);
                if (removed > 0) Log.LogInfo("Repaired " + Path.GetFileName(path) + ": removed " + removed + " orphan nested type(s)");
            }
            catch (Exception e) { Log.LogError("Could not repair " + Path.GetFileName(path) + ": " + e.Message); }
        }
    }

    internal static int OrphanCount(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using PEReader pe = new(stream);
        MetadataReader reader = pe.GetMetadataReader();
        int count = 0;
        foreach (TypeDefinitionHandle handle in reader.TypeDefinitions)
        {
            System.Reflection.Metadata.TypeDefinition type = reader.GetTypeDefinition(handle);
            // The low three bits hold visibility: 0 and 1 are top-level and 2 to 7 are nested, so
            // only a nested row goes on to the parent check.
            if (((int)type.Attributes & 7) <= 1) continue;
            // A nil declaring type means no nesting row names a parent for this nested type.
            if (type.GetDeclaringType().IsNil) count++;
        }
        return count;
    }

    internal static int RepairGeneratedAssembly(string path)
    {
        int removed = OrphanCount(path);
        // Returns without opening the module or touching the file when nothing is orphaned.
        if (removed == 0) return 0;
        string temp = path + ".moon-repair-" + Guid.NewGuid().ToString("N");
        try
        {
            using (ModuleDefinition module = ModuleDefinition.ReadModule(path))
            {
                // Throwing here aborts before anything is written, so the original file stays
                // unchanged.
                ValidateReferences(module);
                module.Write(temp);
            }
            // Recounting the written copy makes the rewrite prove that it dropped every orphan
            // before it may replace the original.
            if (OrphanCount(temp) != 0) throw new InvalidDataException("Generated metadata repair did not remove orphan types");
            // The suffix is the first 16 hex digits of the original bytes' SHA-256, so identical
            // content maps to one backup that later runs do not copy again.
            string backup = path + ".before-moon-repair-" + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Substring(0, 16);
            if (!File.Exists(backup)) File.Copy(path, backup);
            // The returned count is the one measured before the rewrite.
            File.Move(temp, path, true);
            return removed;
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed write or check.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void ValidateReferences(ModuleDefinition module)
    {
        // Only types in this set count as kept, and any same-module definition outside it is
        // treated as discarded.
        HashSet<TypeDefinition> reachable = new(module.GetTypes());
        void Type(TypeReference? type)
        {
            if (type == null || type is GenericParameter) return;
            // Only definitions from this module are checked, so references into other assemblies
            // pass.
            if (type is TypeDefinition td && td.Module == module && !reachable.Contains(td))
                throw new InvalidDataException("Cannot discard referenced orphan type " + type.FullName);
            // Recursion finds an orphan hidden in a parent, an array element or a generic
            // argument, so List<Orphan> throws on its argument.
            Type(type.DeclaringType);
            if (type is TypeSpecification spec) Type(spec.ElementType);
            if (type is GenericInstanceType generic) foreach (TypeReference argument in generic.GenericArguments) Type(argument);
        }
        void Method(MethodReference method)
        {
            Type(method.DeclaringType);
            Type(method.ReturnType);
            foreach (ParameterDefinition parameter in method.Parameters) Type(parameter.ParameterType);
            if (method is GenericInstanceMethod generic) foreach (TypeReference argument in generic.GenericArguments) Type(argument);
        }
        foreach (TypeDefinition type in reachable)
        {
            Type(type.BaseType);
            foreach (InterfaceImplementation implementation in type.Interfaces) Type(implementation.InterfaceType);
            foreach (FieldDefinition field in type.Fields) Type(field.FieldType);
            foreach (PropertyDefinition property in type.Properties) Type(property.PropertyType);
            foreach (EventDefinition ev in type.Events) Type(ev.EventType);
            foreach (MethodDefinition method in type.Methods)
            {
                Method(method);
                foreach (GenericParameter generic in method.GenericParameters) foreach (GenericParameterConstraint constraint in generic.Constraints) Type(constraint.ConstraintType);
                if (!method.HasBody) continue;
                foreach (VariableDefinition variable in method.Body.Variables) Type(variable.VariableType);
                foreach (ExceptionHandler handler in method.Body.ExceptionHandlers) Type(handler.CatchType);
                // Operands cover type tokens, called methods, accessed fields and indirect-call
                // signatures.
                foreach (Instruction instruction in method.Body.Instructions)
                {
                    if (instruction.Operand is TypeReference t) Type(t);
                    if (instruction.Operand is MethodReference m) Method(m);
                    if (instruction.Operand is FieldReference f) { Type(f.DeclaringType); Type(f.FieldType); }
                    if (instruction.Operand is CallSite cs) { Type(cs.ReturnType); foreach (ParameterDefinition parameter in cs.Parameters) Type(parameter.ParameterType); }
                }
            }
            foreach (GenericParameter generic in type.GenericParameters) foreach (GenericParameterConstraint constraint in generic.Constraints) Type(constraint.ConstraintType);
        }
    }
}

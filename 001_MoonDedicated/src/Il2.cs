/*
 * Loads the game's native module and stores each il2cpp_ export it needs as a Cdecl unmanaged
 * function pointer. Init must return true before any wrapper runs, because the pointers start null
 * and calls through them are unchecked. Exp builds each export name and throws on a miss, which
 * Init catches, logs and turns into false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MoonDedicated;

// Raw IL2CPP exports, resolved once from GameAssembly and called through
// unmanaged function pointers.
internal static partial class Il2
{
    /// <summary>
    /// Module handle from NativeLibrary.TryLoad; zero when neither file name loads.
    /// </summary>
    public static nint Module;

    /// <summary>
    /// In each pointer type the last type argument is the return type; the others must match the
    /// native parameter list exactly, since nothing checks them at the call.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint> domain_get;
    /// <summary>
    /// Takes the domain and a count out-parameter and returns the start of an assembly pointer
    /// array of that length.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, nuint*, nint*> domain_get_assemblies;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> assembly_get_image;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*> image_get_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*, byte*, nint> class_from_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*, int, nint> class_get_method_from_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*, nint> class_get_field_from_name;
    /// <summary>
    /// Copies the field's value from the given object into the buffer; the static variants below
    /// take no object.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void*, void> field_get_value;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void*, void> field_set_value;
    private static unsafe delegate* unmanaged[Cdecl]<nint, void*, void> field_static_get_value;
    private static unsafe delegate* unmanaged[Cdecl]<nint, void*, void> field_static_set_value;
    /// <summary>
    /// Arguments are the method, the target object (zero for static), an array of argument pointers
    /// and an out slot for a thrown exception; the result is the returned object.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, void**, nint*, nint> runtime_invoke;
    private static unsafe delegate* unmanaged[Cdecl]<nint, void*> object_unbox;
    /// <summary>
    /// Allocates an instance of the class without running a constructor.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> object_new;
    private static unsafe delegate* unmanaged[Cdecl]<byte*, nint> string_new;
    /// <summary>
    /// string_chars gives the UTF-16 characters and string_length their count.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, char*> string_chars;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> string_length;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nuint> array_length;
    /// <summary>
    /// Byte offset from an array object's start to its first element.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<uint> array_object_header_size;
    /// <summary>
    /// Both formatters write into a caller buffer of the given byte size.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*, int, void> format_exception;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*, int, void> format_stack_trace;
    /// <summary>
    /// Iterator export: the caller passes a pointer to an iterator that starts at zero and calls
    /// repeatedly until zero comes back; class_get_methods and class_get_fields below work the same
    /// way.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint*, nint> class_get_nested_types;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*> class_get_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> object_get_class;
    /// <summary>
    /// The byte argument selects a pinned handle; the returned handle stays valid until
    /// gchandle_free.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte, nuint> gchandle_new;
    private static unsafe delegate* unmanaged[Cdecl]<nuint, nint> gchandle_get_target;
    private static unsafe delegate* unmanaged[Cdecl]<nuint, void> gchandle_free;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint*, nint> class_get_methods;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint*, nint> class_get_fields;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*> method_get_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, uint> method_get_param_count;
    private static unsafe delegate* unmanaged[Cdecl]<nint, uint, nint> method_get_param;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*> type_get_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, byte*> field_get_name;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> field_get_type;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> method_get_return_type;
    /// <summary>
    /// Writes implementation flags through the pointer and returns the method's attribute flags.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, uint*, uint> method_get_flags;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> field_get_offset;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> field_get_flags;
    private static unsafe delegate* unmanaged[Cdecl]<nint> get_corlib;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> class_get_type;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> type_get_object;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, nint> method_get_object;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint> method_get_from_reflection;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nuint, nint> array_new;
    /// <summary>
    /// Stores an object reference into a field address of the given object through the GC write
    /// barrier.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint*, nint, void> gc_wbarrier_set_field;

    private static readonly Dictionary<string, nint> images = new();

    public unsafe static bool Init()
    {
        // The bare module name is tried first, then the name with the .dll extension; if both
        // fail, no export is looked up.
        if (!NativeLibrary.TryLoad("GameAssembly", out Module) &&
            !NativeLibrary.TryLoad("GameAssembly.dll", out Module)) return false;
        try
        {
            // Exports are resolved in order; a missing one throws from Exp, so pointers assigned
            // before it stay set and the rest stay null.
            domain_get = (delegate* unmanaged[Cdecl]<nint>)Exp("domain_get");
            domain_get_assemblies =
                (delegate* unmanaged[Cdecl]<nint, nuint*, nint*>)Exp("domain_get_assemblies");
            assembly_get_image = (delegate* unmanaged[Cdecl]<nint, nint>)Exp("assembly_get_image");
            image_get_name = (delegate* unmanaged[Cdecl]<nint, byte*>)Exp("image_get_name");
            class_from_name = (delegate* unmanaged[Cdecl]<nint, byte*, byte*, nint>)Exp("class_from_name");
            class_get_method_from_name =
                (delegate* unmanaged[Cdecl]<nint, byte*, int, nint>)Exp("class_get_method_from_name");
            class_get_field_from_name =
                (delegate* unmanaged[Cdecl]<nint, byte*, nint>)Exp("class_get_field_from_name");
            field_get_value =
                (delegate* unmanaged[Cdecl]<nint, nint, void*, void>)Exp("field_get_value");
            field_set_value =
                (delegate* unmanaged[Cdecl]<nint, nint, void*, void>)Exp("field_set_value");
            field_static_get_value =
                (delegate* unmanaged[Cdecl]<nint, void*, void>)Exp("field_static_get_value");
            field_static_set_value =
                (delegate* unmanaged[Cdecl]<nint, void*, void>)Exp("field_static_set_value");
            runtime_invoke =
                (delegate* unmanaged[Cdecl]<nint, nint, void**, nint*, nint>)Exp("runtime_invoke");
            object_unbox = (delegate* unmanaged[Cdecl]<nint, void*>)Exp("object_unbox");
            object_new = (delegate* unmanaged[Cdecl]<nint, nint>)Exp("object_new");
            string_new = (delegate* unmanaged[Cdecl]<byte*, nint>)Exp("string_new");
            string_chars = (delegate* unmanaged[Cdecl]<nint, char*>)Exp("string_chars");
            string_length = (delegate* unmanaged[Cdecl]<nint, int>)Exp("string_length");
            array_length = (delegate* unmanaged[Cdecl]<nint, nuint>)Exp("array_length");
            array_object_header_size =
                (delegate* unmanaged[Cdecl]<uint>)Exp("array_object_header_size");
            format_exception =
                (delegate* unmanaged[Cdecl]<nint, byte*, int, void>)Exp("format_exception");
            format_stack_trace =
                (delegate* unmanaged[Cdecl]<nint, byte*, int, void>)Exp("format_stack_trace");
            class_get_nested_types =
                (delegate* unmanaged[Cdecl]<nint, nint*, nint>)Exp("class_get_nested_types");
            class_get_name = (delegate* unmanaged[Cdecl]<nint, byte*>)Exp("class_get_name");
            object_get_class = (delegate* unmanaged[Cdecl]<nint, nint>)Exp("object_get_class");
            gchandle_new = (delegate* unmanaged[Cdecl]<nint, byte, nuint>)Exp("gchandle_new");
            gchandle_get_target = (delegate* unmanaged[Cdecl]<nuint, nint>)Exp("gchandle_get_target");
            gchandle_free = (delegate* unmanaged[Cdecl]<nuint, void>)Exp("gchandle_free");
            class_get_methods =
                (delegate* unmanaged[Cdecl]<nint, nint*, nint>)Exp("class_get_methods");
            class_get_fields =
                (delegate* unmanaged[Cdecl]<nint, nint*, nint>)Exp("class_get_fields");
            method_get_name = (delegate* unmanaged[Cdecl]<nint, byte*>)Exp("method_get_name");
            method_get_param_count =
                (delegate* unmanaged[Cdecl]<nint, uint>)Exp("method_get_param_count");
            method_get_param = (delegate* unmanaged[Cdecl]<nint, uint, nint>)Exp("method_get_param");
            type_get_name = (delegate* unmanaged[Cdecl]<nint, byte*>)Exp("type_get_name");
            field_get_name = (delegate* unmanaged[Cdecl]<nint, byte*>)Exp("field_get_name");
            field_get_type = (delegate* unmanaged[Cdecl]<nint, nint>)Exp("field_get_type");
            method_get_return_type =
                (delegate* unmanaged[Cdecl]<nint, nint>)Exp("method_get_return_type");
            method_get_flags =
                (delegate* unmanaged[Cdecl]<nint, uint*, uint>)Exp("method_get_flags");
            field_get_offset =
                (delegate* unmanaged[Cdecl]<nint, int>)Exp("field_get_offset");
            field_get_flags =
                (delegate* unmanaged[Cdecl]<nint, int>)Exp("field_get_flags");
            get_corlib =
                (delegate* unmanaged[Cdecl]<nint>)Exp("get_corlib");
            class_get_type =
                (delegate* unmanaged[Cdecl]<nint, nint>)Exp("class_get_type");
            type_get_object =
                (delegate* unmanaged[Cdecl]<nint, nint>)Exp("type_get_object");
            method_get_object =
                (delegate* unmanaged[Cdecl]<nint, nint, nint>)Exp("method_get_object");
            method_get_from_reflection =
                (delegate* unmanaged[Cdecl]<nint, nint>)Exp("method_get_from_reflection");
            array_new =
                (delegate* unmanaged[Cdecl]<nint, nuint, nint>)Exp("array_new");
            gc_wbarrier_set_field =
                (delegate* unmanaged[Cdecl]<nint, nint*, nint, void>)Exp("gc_wbarrier_set_field");
            return true;
        }
        catch (Exception exception)
        {
            // The message carries the full prefixed export name, so the log shows which lookup
            // failed.
            Log.Error("IL2CPP export missing: " + exception.Message);
            return false;
        }
    }

    private static nint Exp(string name)
    {
        // The prefix is added here, so callers pass names such as domain_get.
        if (!NativeLibrary.TryGetExport(Module, "il2cpp_" + name, out nint p))
            throw new EntryPointNotFoundException("il2cpp_" + name);
        return p;
    }

    private unsafe static string Utf8(byte* p)
    {
        // A null pointer and a null conversion result both give the empty string.
        return (nint)p == 0 ? "" : Marshal.PtrToStringUTF8((nint)p) ?? "";
    }

    // MethodInfo* starts with the method pointer.
    public unsafe static nint Code(nint method)
    {
        // Reads the first pointer-sized field; a zero method yields zero, so a failed lookup
        // reaches the zero-code check in Hooks.Detour.
        return method == 0 ? 0 : *(nint*)method;
    }

    public static nint Invoke(nint method, nint self = 0, params nint[] args)
    {
        // TryInvoke's success flag is discarded; the caller gets the returned object, which is
        // zero when the call threw (LastError then says why).
        TryInvoke(method, self, out nint result, args);
        return result;
    }

    /// <summary>
    /// Each argument is passed as is: an object pointer, or the address of a value-type argument.
    /// A thrown exception gives false, a zero result and LastError from format_exception.
    /// </summary>
    public unsafe static bool TryInvoke(nint method, nint self, out nint result, params nint[] args)
    {
        result = 0;
        if (method == 0) { LastError = "method not found"; return false; }
        nint exception = 0;
        fixed (nint* argv = args) result = runtime_invoke(method, self, (void**)argv, &exception);
        if (exception == 0) return true;
        byte* message = stackalloc byte[4096];
        format_exception(exception, message, 2048);
        format_stack_trace(exception, message + 2048, 2048);
        LastError = Utf8(message) + " " + Utf8(message + 2048);
        result = 0;
        return false;
    }

    /// <summary>
    /// Looks an image up by file name among the domain's assemblies; found images are cached.
    /// </summary>
    public unsafe static nint Image(string name)
    {
        if (images.TryGetValue(name, out var cached)) return cached;
        nuint count = 0;
        nint* assemblies = domain_get_assemblies(domain_get(), &count);
        for (nuint i = 0; i < count; i++)
        {
            nint image = assembly_get_image(assemblies[i]);
            if (Utf8(image_get_name(image)) == name) return images[name] = image;
        }
        return 0;
    }

    public unsafe static nint Class(nint image, string ns, string name)
    {
        if (image == 0) return 0;
        using CStr n = new(ns), c = new(name);
        return class_from_name(image, n.P, c.P);
    }

    public unsafe static nint CorlibClass(string ns, string name) => Class(get_corlib(), ns, name);

    public unsafe static nint Method(nint klass, string name, int argc)
    {
        if (klass == 0) return 0;
        using CStr n = new(name);
        return class_get_method_from_name(klass, n.P, argc);
    }

    public unsafe static nint Field(nint klass, string name)
    {
        if (klass == 0) return 0;
        using CStr n = new(name);
        return class_get_field_from_name(klass, n.P);
    }

    public unsafe static IEnumerable<nint> Methods(nint klass)
    {
        var found = new List<nint>();
        nint iterator = 0, m;
        if (klass != 0) while ((m = class_get_methods(klass, &iterator)) != 0) found.Add(m);
        return found;
    }

    public unsafe static IEnumerable<nint> Fields(nint klass)
    {
        var found = new List<nint>();
        nint iterator = 0, f;
        if (klass != 0) while ((f = class_get_fields(klass, &iterator)) != 0) found.Add(f);
        return found;
    }

    public unsafe static IEnumerable<nint> NestedTypes(nint klass)
    {
        var found = new List<nint>();
        nint iterator = 0, k;
        if (klass != 0) while ((k = class_get_nested_types(klass, &iterator)) != 0) found.Add(k);
        return found;
    }

    /// <summary>
    /// The first method with this name that the predicate accepts, for overloads that name and
    /// argument count can't tell apart.
    /// </summary>
    public unsafe static nint FindMethod(nint klass, string name, Func<nint, bool> match)
        => Methods(klass).FirstOrDefault(m => MethodName(m) == name && match(m));

    public unsafe static nint Nested(nint klass, string name)
        => NestedTypes(klass).FirstOrDefault(k => ClassName(k) == name);

    public unsafe static string ClassName(nint klass) => Utf8(class_get_name(klass));
    public unsafe static string MethodName(nint method) => Utf8(method_get_name(method));
    public unsafe static int ParamCount(nint method) => method == 0 ? -1 : (int)method_get_param_count(method);
    public unsafe static string ParamType(nint method, int index) => Utf8(type_get_name(method_get_param(method, (uint)index)));
    public unsafe static string ReturnType(nint method) => Utf8(type_get_name(method_get_return_type(method)));

    /// <summary>
    /// Attribute flags of the method, with 0x10 marking a static one.
    /// </summary>
    public unsafe static uint Flags(nint method) { uint implementation; return method_get_flags(method, &implementation); }
    public static bool IsStatic(nint method) => (Flags(method) & 0x10) != 0;
    public unsafe static string FieldName(nint field) => Utf8(field_get_name(field));
    public unsafe static string FieldType(nint field) => Utf8(type_get_name(field_get_type(field)));
    public unsafe static int FieldOffset(nint field) => field_get_offset(field);
    public unsafe static int FieldFlags(nint field) => field_get_flags(field);

    public unsafe static nint ClassOf(nint obj) => obj == 0 ? 0 : object_get_class(obj);
    public unsafe static nint New(nint klass) => klass == 0 ? 0 : object_new(klass);

    public unsafe static nint NewString(string value)
    {
        using CStr s = new(value);
        return string_new(s.P);
    }

    public unsafe static string ReadString(nint str) => str == 0 ? "" : new string(string_chars(str), 0, string_length(str));
    public unsafe static nint NewArray(nint elementClass, int length) => array_new(elementClass, (nuint)length);
    public unsafe static int ArrayLength(nint array) => array == 0 ? 0 : (int)array_length(array);

    /// <summary>
    /// Address of the first element, past the header whose size the runtime reports.
    /// </summary>
    public unsafe static nint ArrayData(nint array) => array + (nint)array_object_header_size();

    /// <summary>
    /// Instantiates a generic method definition over System.Single through reflection:
    /// MethodInfo.MakeGenericMethod(typeof(float)) on the method's reflection object.
    /// </summary>
    public unsafe static nint MakeGenericSingle(nint method)
    {
        nint info = method_get_object(method, 0);
        nint single = type_get_object(class_get_type(CorlibClass("System", "Single")));
        nint types = NewArray(CorlibClass("System", "Type"), 1);
        if (info == 0 || single == 0 || types == 0) return 0;
        gc_wbarrier_set_field(types, (nint*)ArrayData(types), single);
        nint generic = Invoke(Method(ClassOf(info), "MakeGenericMethod", 1), info, types);
        return generic == 0 ? 0 : method_get_from_reflection(generic);
    }

    public unsafe static bool Bool(nint boxed) => boxed != 0 && *(byte*)object_unbox(boxed) != 0;
    public unsafe static int Int(nint boxed) => boxed == 0 ? 0 : *(int*)object_unbox(boxed);
    public unsafe static T Unbox<T>(nint boxed) where T : unmanaged => boxed == 0 ? default : *(T*)object_unbox(boxed);

    public unsafe static nint GetRef(nint obj, nint field)
    {
        nint value = 0;
        if (obj != 0 && field != 0) field_get_value(obj, field, &value);
        return value;
    }

    public unsafe static void SetRef(nint obj, nint field, nint value)
        => gc_wbarrier_set_field(obj, (nint*)(obj + field_get_offset(field)), value);

    public unsafe static void SetField<T>(nint obj, nint field, T value) where T : unmanaged => field_set_value(obj, field, &value);

    public unsafe static T GetField<T>(nint obj, nint field) where T : unmanaged
    {
        T value = default;
        field_get_value(obj, field, &value);
        return value;
    }

    public unsafe static nint GetStaticRef(nint field)
    {
        nint value = 0;
        if (field != 0) field_static_get_value(field, &value);
        return value;
    }

    public unsafe static void SetStaticRef(nint field, nint value) => field_static_set_value(field, &value);
    public unsafe static void SetStatic<T>(nint field, T value) where T : unmanaged => field_static_set_value(field, &value);

    /// <summary>
    /// A pinned GC handle keeps the object alive and in place until Unpin.
    /// </summary>
    public unsafe static nuint Pin(nint obj) => gchandle_new(obj, 1);
    public unsafe static nint Target(nuint handle) => handle == 0 ? 0 : gchandle_get_target(handle);
    public unsafe static void Unpin(nuint handle) { if (handle != 0) gchandle_free(handle); }

    public static bool CallBool(nint method, nint self = 0)
    {
        // self defaults to zero, the form used for static methods.
        return Bool(Invoke(method, self));
    }

    public static string LastError = "";
}

// Part of the phone stand-in: the file picker's result, able to read the picked file.
using System.Reflection;
using System.Reflection.Emit;

namespace PhoneHost;

/// <summary>
/// A FileResult that reads its file: on plain net10.0, Essentials' own FileBase.PlatformOpenReadAsync
/// (internal) throws, so a subclass made at run time, in an assembly allowed to see Essentials' internals,
/// overrides it with File.OpenRead.
/// </summary>
static class LocalFile
{
    static readonly Type s_type = Make();

    public static FileResult For(string path) => (FileResult)Activator.CreateInstance(s_type, path)!;

    static Type Make()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PhoneHostFiles"), AssemblyBuilderAccess.Run);
        var module = assembly.DefineDynamicModule("PhoneHostFiles");
        var access = module.DefineType("System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute", TypeAttributes.Public, typeof(Attribute));
        var accessCtor = access.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]);
        var il = accessCtor.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!);
        il.Emit(OpCodes.Ret);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(access.CreateType().GetConstructor([typeof(string)])!,
            [typeof(FileBase).Assembly.GetName().Name!]));

        var type = module.DefineType("LocalFileResult", TypeAttributes.Public, typeof(FileResult));
        il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string)]).GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string)])!);
        il.Emit(OpCodes.Ret);
        var open = type.DefineMethod("PlatformOpenReadAsync", MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
            typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetGetMethod()!);
        il.Emit(OpCodes.Call, typeof(File).GetMethod(nameof(File.OpenRead), [typeof(string)])!);
        il.Emit(OpCodes.Call, typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(typeof(Stream)));
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.NonPublic | BindingFlags.Instance)!);
        return type.CreateType();
    }
}

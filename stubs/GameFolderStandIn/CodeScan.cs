// Stand-in: reads the texts the project's code names, for the game folder stand-in tool.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using System.Reflection;
using System.Reflection.Emit;
using Civ_1_5_Remastered.Core.Shared.Texts;

/// <summary>
/// Walks the method bodies of the project's assemblies and collects every <c>new GameText(address, literal)</c>, static fields and locals alike,
/// and every string literal.
/// </summary>
internal sealed class CodeScan
{
    private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => (OpCode)field.GetValue(null)!)
        .ToDictionary(code => code.Value);

    public List<(ushort Address, string Text)> GameTexts { get; } = [];

    public HashSet<string> Literals { get; } = [];

    public CodeScan()
    {
        var gameTextMaker = typeof(GameText).GetConstructor([typeof(ushort), typeof(string)]);
        foreach (var assembly in ProjectAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException failure)
            {
                // An assembly whose dependencies are not beside it (the window's) gives the types it can.
                types = [.. failure.Types.OfType<Type>()];
            }
            foreach (var type in types)
            {
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                    BindingFlags.Static | BindingFlags.DeclaredOnly;
                foreach (var method in type.GetMethods(all).Cast<MethodBase>().Concat(type.GetConstructors(all)))
                {
                    var code = method.GetMethodBody()?.GetILAsByteArray();
                    if (code != null)
                        Read(method, code, gameTextMaker);
                }
            }
        }
    }

    /// <summary>
    /// The project's assemblies beside this one (the tests' own left out).
    /// </summary>
    private static IEnumerable<Assembly> ProjectAssemblies() =>
        Directory.GetFiles(Path.GetDirectoryName(typeof(CodeScan).Assembly.Location)!, "Civ15Remastered*.dll")
            .Where(path => !path.EndsWith(".Tests.dll"))
            .Select(path => Assembly.Load(AssemblyName.GetAssemblyName(path)));

    /// <summary>
    /// Steps through the instructions; a GameText is made from the two loaded just before it.
    /// </summary>
    private void Read(MethodBase method, byte[] code, ConstructorInfo gameTextMaker)
    {
        var module = method.Module;
        var typeArguments = method.DeclaringType!.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
        var methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
        (int? Constant, string Literal) previous = default, beforePrevious = default;
        for (var place = 0; place < code.Length;)
        {
            var opCode = OpCodesByValue[code[place] == 0xFE ? (short)(0xFE00 | code[place + 1]) : code[place]];
            var operand = place + opCode.Size;
            var size = opCode.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineI or OperandType.ShortInlineVar or OperandType.ShortInlineBrTarget => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                _ => 4,
            };
            var token = size == 4 ? BitConverter.ToInt32(code, operand) : 0;
            place = operand + size + (opCode.OperandType == OperandType.InlineSwitch ? 4 * token : 0);

            if (opCode == OpCodes.Newobj && previous.Literal != null && beforePrevious.Constant != null &&
                module.ResolveMethod(token, typeArguments, methodArguments) == gameTextMaker)
                GameTexts.Add(((ushort)beforePrevious.Constant, previous.Literal));
            beforePrevious = previous;
            previous = (opCode.Value switch
            {
                >= 0x15 and <= 0x1E => opCode.Value - 0x16,
                0x1F => (sbyte)code[operand],
                0x20 => token,
                _ => null,
            }, opCode == OpCodes.Ldstr ? module.ResolveString(token) : null);
            if (previous.Literal != null)
                Literals.Add(previous.Literal);
        }
    }
}

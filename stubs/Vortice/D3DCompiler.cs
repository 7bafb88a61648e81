// Stand-in for Vortice.D3DCompiler: no shader compiler runs here, and the stand-in device ignores
// byte code, so compiling yields empty byte code.
namespace Vortice.D3DCompiler;

[Flags]
public enum ShaderFlags
{
    OptimizationLevel3 = 1 << 15
}

public static class Compiler
{
    public static ReadOnlyMemory<byte> Compile(
        string shaderSource, string entryPoint, string sourceName, string profile, ShaderFlags shaderFlags) =>
        ReadOnlyMemory<byte>.Empty;
}

using WelleDex.Aurora.Shaders;

namespace WelleDex.Tests.Aurora;

public class ShaderTests
{
    const string Header = """
        #ifndef COMMON_H
        #define COMMON_H
        #define SCALE(x) ((x) * 2.0)
        uniform sampler2D texUnit0;
        varying vec2 vUv;
        #endif
        """;

    const string Vertex = """
        #version 110
        #include "common"
        attribute vec4 vPos;
        attribute vec2 vTcIn;
        uniform mat4 m_mvp;
        void main()
        {
            vUv = vTcIn; // passed on
            gl_Position = m_mvp * vPos;
        }
        """;

    static string Fragment(string lighting = "0", string extra = "") => $$"""
        #include "common"
        #include "common"
        #define LIGHTING {{lighting}}
        {{extra}}
        #if MAX_NUM_LIGHTS > 4 && defined(WELLEDEX)
        #define TINT vec4(1.0, 0.5, 0.5, 1.0)
        #elif 1
        #define TINT vec4(0.0)
        #endif
        /* a block
           comment */
        void main()
        {
            gl_FragColor = texture2D(texUnit0, vUv) * TINT * SCALE(1.0);
        }
        """;

    static ShaderTranslation Translate(string fragment, string vertex = Vertex)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["vs"] = vertex, ["fs"] = fragment, ["common"] = Header };
        return new ShaderTranslator { ModuleSource = n => files.GetValueOrDefault(n) }.Translate("vs", "fs");
    }

    [Fact]
    public void AVertexAndFragmentPairBecomesOneGodotShader()
    {
        var result = Translate(Fragment());
        Assert.True(result.Ok, result.Reason);
        Assert.StartsWith("// Translated by WelleDex from vs and fs.\nshader_type spatial;", result.Code);
        // Macros, conditionals and the guarded include are resolved before translation.
        Assert.Contains("texture(texUnit0, ow.vUv)) * vec4(1.0, 0.5, 0.5, 1.0) * ((1.0) * 2.0);", result.Code);
        Assert.DoesNotContain("#", result.Code);
        Assert.Equal(["common"], result.Includes);
        Assert.False(result.Lit);
        Assert.Contains("uniform sampler2D texUnit0", result.Code);
        Assert.Contains("varying vec2 ow_v_vUv;", result.Code);
    }

    [Fact]
    public void TheFragmentsLightingMacroLightsTheShader()
    {
        var result = Translate(Fragment("1"));
        Assert.True(result.Ok, result.Reason);
        Assert.True(result.Lit);
        Assert.Contains("diffuse_lambert", result.Code);
    }

    [Fact]
    public void AnUnknownDirectiveIsOnlyANote()
    {
        var result = Translate(Fragment(extra: "#frobnicate now"));
        Assert.True(result.Ok, result.Reason);
        Assert.Contains(result.Notes, n => n.Contains("unknown directive #frobnicate"));
    }

    [Theory]
    [InlineData("#include \"missing\"", "include missing not found")]
    [InlineData("#error stop here", "#error stop here")]
    [InlineData("#if 1", "#if without #endif")]
    [InlineData("#endif", "#endif without #if")]
    [InlineData("#if 1 / 0\n#endif", "can't evaluate #if")]
    [InlineData("#include \"fs\"", "fs includes itself")]
    public void PreprocessorProblemsStopTheTranslation(string line, string problem)
    {
        var result = Translate(Fragment(extra: line));
        Assert.False(result.Ok);
        Assert.Equal("", result.Code);
        Assert.Contains(result.Problems, p => p.Contains(problem));
    }

    [Fact]
    public void AMissingShaderOrMainIsAProblem()
    {
        var files = new Dictionary<string, string> { ["vs"] = "void helper() {}" };
        var result = new ShaderTranslator { ModuleSource = n => files.GetValueOrDefault(n) }.Translate("vs", "nothere");
        // Both stages are loaded, so each one's problem is reported.
        Assert.Equal(["vs: no main()", "shader nothere not found"], result.Problems);
    }
}

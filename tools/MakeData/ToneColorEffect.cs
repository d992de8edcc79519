using System.IO;
using System.Linq;
using System.Text;

namespace MakeData
{
	/// <summary>
	/// Writes Content/FX/ToneColor.xnb, the sprite effect the game loads through GraphicCache.effect("ToneColor"). MonoGame's
	/// effect compiler needs Wine, so the effect is written here directly in MonoGame 3.8.3's OpenGL effect format (MGFX
	/// version 10, profile 0), which carries GLSL source text, inside an XNB for EffectReader.
	/// Techniques: Simple_Technique and ToneColor_Technique (SpriteBatcher_Preserving, Viewport), and their underwater
	/// forms Simple_UW_Technique and ToneColor_UW_Technique (Spriteset_Map's water).
	/// </summary>
	static class ToneColorEffect
	{
		// Effect parameters, in order: name, class (0 scalar, 1 vector, 2 matrix), columns. All but Projection live in the
		// pixel shader's uniform array, one vec4 register each, in this order.
		static readonly (string name, byte cls, byte cols)[] parameters = {
			("Projection", 2, 4), ("color_flash", 1, 4), ("tone", 1, 4), ("opacity", 0, 1), ("alphatreshold", 0, 1),
			("DepthColor", 1, 3), ("DepthStart", 0, 1), ("DepthLength", 0, 1), ("WaterT", 0, 1), ("WaterL", 0, 1), ("WaterA", 0, 1),
		};

		const string vertex_shader = @"
uniform vec4 vs_uniforms_vec4[4];
uniform vec4 posFixup;
attribute vec4 vs_v0;
attribute vec4 vs_v1;
attribute vec4 vs_v2;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	gl_Position = vec4(dot(vs_v0, vs_uniforms_vec4[0]), dot(vs_v0, vs_uniforms_vec4[1]), dot(vs_v0, vs_uniforms_vec4[2]), dot(vs_v0, vs_uniforms_vec4[3]));
	vFrontColor = vs_v1;
	// z keeps the projected depth, which the underwater techniques shade by.
	vTexCoord0 = vec4(vs_v2.xy, gl_Position.z / gl_Position.w, 0.0);
	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
";

		const string pixel_shader = @"
uniform vec4 ps_uniforms_vec4[10];
uniform sampler2D ps_s0;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;
#define color_flash ps_uniforms_vec4[0]
#define tone ps_uniforms_vec4[1]
#define opacity ps_uniforms_vec4[2].x
#define alphatreshold ps_uniforms_vec4[3].x
#define DepthColor ps_uniforms_vec4[4].xyz
#define DepthStart ps_uniforms_vec4[5].x
#define DepthLength ps_uniforms_vec4[6].x
#define WaterT ps_uniforms_vec4[7].x
#define WaterL ps_uniforms_vec4[8].x
#define WaterA ps_uniforms_vec4[9].x

void main()
{
	vec2 uv = vTexCoord0.xy;
#ifdef UW
	// Underwater: rows sway sideways by WaterA, in a wave WaterL pixels long whose phase is WaterT.
	uv.x += WaterA * sin(WaterT + gl_FragCoord.y * 6.2831855 / WaterL);
#endif
	vec4 c = texture2D(ps_s0, uv) * vFrontColor;
	if (c.a < alphatreshold) discard;
#ifdef UW
	// Deeper pixels (depth from DepthStart over DepthLength) fade to DepthColor.
	c.rgb = mix(c.rgb, DepthColor * c.a, clamp((DepthStart - vTexCoord0.z) / DepthLength, 0.0, 1.0));
#endif
#ifdef TONE
	// Flash colour blended in by its alpha, then the tone added and its gray desaturating; all scaled by opacity.
	c.rgb = mix(c.rgb, color_flash.rgb * c.a, color_flash.a);
	c.rgb = clamp(c.rgb + tone.rgb * c.a, 0.0, c.a);
	c.rgb = mix(c.rgb, vec3(dot(c.rgb, vec3(0.299, 0.587, 0.114))), tone.a);
	c *= opacity;
#endif
	gl_FragColor = c;
}
";

		static readonly (string name, string defines)[] techniques = {
			("Simple_Technique", ""), ("ToneColor_Technique", "#define TONE\n"),
			("Simple_UW_Technique", "#define UW\n"), ("ToneColor_UW_Technique", "#define TONE\n#define UW\n"),
		};

		public static byte[] Xnb()
		{
			var body = new MemoryStream();
			var w = new BinaryWriter(body);
			// Constant buffers: the vertex shader's (Projection) and the pixel shader's (the rest, a register each).
			w.Write(2);
			w.Write("vs_uniforms_vec4"); w.Write((short)64); w.Write(1); w.Write(0); w.Write((ushort)0);
			w.Write("ps_uniforms_vec4"); w.Write((short)(16 * (parameters.Length - 1))); w.Write(parameters.Length - 1);
			for (int i = 1; i < parameters.Length; i++) { w.Write(i); w.Write((ushort)(16 * (i - 1))); }
			// Shaders: the vertex shader, then one pixel shader per technique.
			w.Write(1 + techniques.Length);
			WriteShader(w, true, vertex_shader);
			foreach (var t in techniques) WriteShader(w, false, t.defines + pixel_shader);
			// Parameters, then the texture the sampler reads.
			w.Write(parameters.Length + 1);
			foreach (var p in parameters) {
				byte rows = p.cls == 2 ? (byte)4 : (byte)1;
				w.Write(p.cls); w.Write((byte)3); w.Write(p.name); w.Write(""); w.Write(0); w.Write(rows); w.Write(p.cols); w.Write(0); w.Write(0);
				for (int i = 0; i < rows * p.cols; i++) w.Write(0f);
			}
			w.Write((byte)3); w.Write((byte)7); w.Write("Texture"); w.Write(""); w.Write(0); w.Write((byte)0); w.Write((byte)0); w.Write(0); w.Write(0);
			// Techniques: one pass each, no render states.
			w.Write(techniques.Length);
			for (int t = 0; t < techniques.Length; t++) {
				w.Write(techniques[t].name); w.Write(0);
				w.Write(1); w.Write(""); w.Write(0); w.Write(0); w.Write(1 + t); w.Write(false); w.Write(false); w.Write(false);
			}
			w.Write(Encoding.ASCII.GetBytes("MGFX"));
			var code = body.ToArray();

			var mgfx = new MemoryStream();
			w = new BinaryWriter(mgfx);
			w.Write(Encoding.ASCII.GetBytes("MGFX")); w.Write((byte)10); w.Write((byte)0);
			w.Write(code.Aggregate(17, (h, b) => unchecked(h * 31 + b))); // the effect cache key
			w.Write(code);

			var xnb = new MemoryStream();
			w = new BinaryWriter(xnb);
			w.Write(Encoding.ASCII.GetBytes("XNBd")); w.Write((byte)5); w.Write((byte)0);
			w.Write(0); // total size, filled in below
			w.Write((byte)1); w.Write("Microsoft.Xna.Framework.Content.EffectReader"); w.Write(0); // one type reader
			w.Write((byte)0); w.Write((byte)1); // no shared resources; the asset is of reader 1
			w.Write((int)mgfx.Length); w.Write(mgfx.ToArray());
			w.Seek(6, SeekOrigin.Begin); w.Write((int)xnb.Length);
			return xnb.ToArray();
		}

		static void WriteShader(BinaryWriter w, bool vertex, string glsl)
		{
			var code = Encoding.ASCII.GetBytes("#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n" + glsl);
			w.Write(vertex); w.Write(code.Length); w.Write(code);
			if (vertex) {
				// No sampler, constant buffer 0, the position, colour and texture coordinate of VertexPositionColorTexture.
				w.Write((byte)0); w.Write((byte)1); w.Write((byte)0);
				w.Write((byte)3);
				for (byte i = 0; i < 3; i++) { w.Write("vs_v" + i); w.Write(i); w.Write((byte)0); w.Write((short)0); }
			} else {
				// Sampler ps_s0 on slot 0, fed by the Texture parameter; constant buffer 1; no attributes.
				w.Write((byte)1); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write(false); w.Write("ps_s0"); w.Write((byte)parameters.Length);
				w.Write((byte)1); w.Write((byte)1);
				w.Write((byte)0);
			}
		}
	}
}

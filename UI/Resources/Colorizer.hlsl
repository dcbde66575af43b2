// Recolours the input with NewColor and keeps its alpha (WPF colours are premultiplied).
// Colorizer.cso beside it is this shader as ps_2_0 bytecode:
//   ps_2_0; dcl t0.xy; dcl_2d s0; texld r0, t0, s0; mul r1.xyz, c0, r0.w; mov r1.w, r0.w; mov oC0, r1
sampler2D Input : register(s0);
float4 NewColor : register(c0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 color = tex2D(Input, uv);
    return float4(NewColor.rgb * color.a, color.a);
}

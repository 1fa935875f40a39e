// Adds the brightness to each channel and scales it by the contrast around mid-grey.
sampler2D input : register(s0);
float brightness : register(c0);
float contrast : register(c1);

float4 main(float2 uv : TEXCOORD) : COLOR {
    float4 color = tex2D(input, uv);
    // WPF hands premultiplied colours: work on straight ones.
    float3 rgb = color.rgb / max(color.a, 0.0001);
    rgb = (rgb - 0.5) * contrast + 0.5 + brightness;
    return float4(saturate(rgb) * color.a, color.a);
}

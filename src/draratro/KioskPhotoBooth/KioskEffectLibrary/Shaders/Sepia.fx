// Tones the (grey) picture toward sepia browns.
sampler2D input : register(s0);

float4 main(float2 uv : TEXCOORD) : COLOR {
    float4 color = tex2D(input, uv);
    float gray = dot(color.rgb, float3(0.299, 0.587, 0.114));
    return float4(min(gray * float3(1.351, 1.203, 0.937), color.a), color.a);
}

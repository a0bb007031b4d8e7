// Greyscale with an ordered (4x4 Bayer) dither, for CustomDitherGlassesEffect's material copies.
Shader "Hidden/MelteRen/MonochromeDither"
{
    Properties
    {
        _MainTex ("Texture", 2D) = "white" {}
        _Color ("Color", Color) = (1,1,1,1)
        _Cutoff ("Alpha Cutoff", Range(0,1)) = 0
        _Levels ("Grey Levels", Float) = 16
        _DitherStrength ("Dither Strength", Range(0,1)) = 1
    }
    SubShader
    {
        Tags { "RenderType"="Opaque" }
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _MainTex;
            float4 _MainTex_ST;
            fixed4 _Color;
            float _Cutoff;
            float _Levels;
            float _DitherStrength;
            static const float bayer[16] = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

            struct v2f
            {
                float4 pos : SV_POSITION;
                float2 uv : TEXCOORD0;
                float4 screenPos : TEXCOORD1;
            };

            v2f vert (appdata_base v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                o.uv = TRANSFORM_TEX(v.texcoord, _MainTex);
                o.screenPos = ComputeScreenPos(o.pos);
                return o;
            }

            fixed4 frag (v2f i) : SV_Target
            {
                fixed4 col = tex2D(_MainTex, i.uv) * _Color;
                clip(col.a - _Cutoff);
                float grey = dot(col.rgb, float3(0.299, 0.587, 0.114));
                uint2 pixel = (uint2)(i.screenPos.xy / i.screenPos.w * _ScreenParams.xy) % 4;
                float threshold = (bayer[pixel.y * 4 + pixel.x] + 0.5) / 16.0 - 0.5;
                float steps = max(_Levels - 1.0, 1.0);
                grey = saturate(floor(grey * steps + 0.5 + threshold * _DitherStrength) / steps);
                return fixed4(grey, grey, grey, 1);
            }
            ENDCG
        }
    }
}

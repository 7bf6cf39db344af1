// UI sprite shader for FunRollerDiamondPixelSpin: while spinning, blocks of pixels are shifted by
// _PixelOffsetTexels, wrapping inside the sprite's own bounds (_SpriteUVMinMax), and blended over the
// sprite by _EffectStrength.
Shader "UI/FunRollerDiamondPixelSpin"
{
    Properties
    {
        [PerRendererData] _MainTex ("Sprite Texture", 2D) = "white" {}
        _Color ("Tint", Color) = (1,1,1,1)
        _PixelOffsetTexels ("Pixel Offset (texels)", Float) = 0
        _PixelBlockSize ("Pixel Block Size", Float) = 2
        _EffectStrength ("Effect Strength", Range(0, 1)) = 0.72
        _SpriteUVMinMax ("Sprite UV Min Max", Vector) = (0,0,1,1)
    }

    SubShader
    {
        Tags { "Queue"="Transparent" "IgnoreProjector"="True" "RenderType"="Transparent" "PreviewType"="Plane" "CanUseSpriteAtlas"="True" }
        Cull Off
        Lighting Off
        ZWrite Off
        ZTest [unity_GUIZTestMode]
        Blend SrcAlpha OneMinusSrcAlpha

        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            struct appdata_t
            {
                float4 vertex : POSITION;
                float4 color : COLOR;
                float2 texcoord : TEXCOORD0;
            };

            struct v2f
            {
                float4 vertex : SV_POSITION;
                fixed4 color : COLOR;
                float2 texcoord : TEXCOORD0;
            };

            sampler2D _MainTex;
            float4 _MainTex_TexelSize;
            fixed4 _Color;
            float _PixelOffsetTexels;
            float _PixelBlockSize;
            float _EffectStrength;
            float4 _SpriteUVMinMax;

            v2f vert(appdata_t v)
            {
                v2f o;
                o.vertex = UnityObjectToClipPos(v.vertex);
                o.texcoord = v.texcoord;
                o.color = v.color * _Color;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                fixed4 original = tex2D(_MainTex, i.texcoord) * i.color;

                // Snap to blocks of _PixelBlockSize texels, then move the blocks down by the offset.
                float2 texel = _MainTex_TexelSize.xy * max(_PixelBlockSize, 1.0);
                float2 block = (floor(i.texcoord / texel) + 0.5) * texel;
                block.y -= floor(_PixelOffsetTexels / max(_PixelBlockSize, 1.0)) * texel.y;

                // Wrap inside the sprite's rectangle so that an atlas neighbour never shows.
                float2 size = max(_SpriteUVMinMax.zw - _SpriteUVMinMax.xy, 1e-5);
                float2 wrapped = _SpriteUVMinMax.xy + frac((block - _SpriteUVMinMax.xy) / size) * size;

                fixed4 shifted = tex2D(_MainTex, wrapped) * i.color;
                fixed4 result = lerp(original, shifted, _EffectStrength);
                result.a = original.a;
                return result;
            }
            ENDCG
        }
    }
}

Shader "Moonmail2/Terrain Surface" { Properties {
    _BaseMap ("Facade", 2D) = "white" {}
    _MainTex ("Facade (fallback)", 2D) = "white" {}
    _BaseColor ("Base colour", Color) = (1,1,1,1)
    _Color ("Colour", Color) = (1,1,1,1)
    _FacadeLod0 ("Facade LOD0 (A/B)", Float) = 0
    _FacadeExtend ("Facade extended", Float) = 0
    _FacadeFloorY ("Facade floor Y", Float) = 0
    _ProjectedFacadeUV ("Projected facade UV", Vector) = (0,0,0,0)
    _ProjectedDeck ("Projected deck", Float) = 0
    _Surface ("Surface", Float) = 0
    _AlphaClip ("Alpha clip", Float) = 0
    _ZWrite ("Z write", Float) = 1
    _SrcBlend ("Source blend", Float) = 1
    _DstBlend ("Destination blend", Float) = 0
} }

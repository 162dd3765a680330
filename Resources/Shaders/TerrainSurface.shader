Shader "Moonmail2/Terrain Surface" { }

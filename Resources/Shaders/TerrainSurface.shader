Shader "Moonmail2/Terrain Surface" { Properties { _FacadeLod0 ("Facade LOD0 (A/B)", Float) = 0 } }

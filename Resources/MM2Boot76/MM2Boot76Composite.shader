Shader "Moonmail2/Boot76 Composite" { }

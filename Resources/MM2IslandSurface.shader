Shader "Moonmail2/Island Surface" { }

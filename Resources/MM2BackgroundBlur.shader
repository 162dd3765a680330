Shader "Moonmail2/Background Blur" { }

Shader "Moonmail2/Arena Suite Debris" { }

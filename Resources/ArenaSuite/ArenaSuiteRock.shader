Shader "Moonmail2/Arena Suite Rock" { }

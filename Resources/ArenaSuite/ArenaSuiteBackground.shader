Shader "Moonmail2/Arena Suite Background" { }

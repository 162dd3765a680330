Shader "Moonmail2/Arena Suite Foreground Apron" { }

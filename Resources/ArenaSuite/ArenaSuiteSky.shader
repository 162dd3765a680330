Shader "Moonmail2/Arena Suite Sky Extension" { }

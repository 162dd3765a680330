Shader "Moonmail2/Approved Layout Background" { }

Shader "Moonmail2/Approved Ridge Background" { }

Shader "Moonmail2/Approved Ridge Fracture" { }

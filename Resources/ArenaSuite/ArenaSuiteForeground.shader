Shader "Moonmail2/Arena Suite Foreground" { Properties { _BlacksiteParams ("Blacksite grade", Vector) = (0,0,0,0) } }

Shader VRayMtl

Shader Sky/LightDome
Pass Cubemap
Pass FullScreen
Property _hdrMap
Property _gamma
Property _SkyParam
Property _PixelCoordToViewDirWS
Property _UvMatrix

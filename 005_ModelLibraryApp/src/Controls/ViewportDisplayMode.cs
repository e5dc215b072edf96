/*
 * Lists the rendering styles a viewport can use: solid, wireframe, x-ray and outline.
 */
namespace ModelLibrary.App.Controls;

public enum ViewportDisplayMode
{
    Solid,
    Wireframe,
    XRay,
    Outline
}

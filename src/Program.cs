/*
 * Takes a pattern file, a frame size and raw frame files, and initialises the AR module with a
 * coordinator. It then feeds each correctly sized frame through the coordinator and prints each
 * reported marker, or that none was found.
 */
using ARSS.Components;
using ARSS.Components.CalibComponents;
using System;
using System.IO;

// Replays recorded camera frames through the AR module and prints what the renderer would receive
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: ARTracker <marker.patt> <width> <height> <frame>...");
    return 1;
}
int width = int.Parse(args[1]), height = int.Parse(args[2]);
CamVideoInfo cam = new CamVideoInfo { Width = width, Height = height, Stride = width * 4 };
Coordinator co = new Coordinator();
ARCom_NyAR ar = new ARCom_NyAR();
// The handler captures this, so each printed marker is labelled with its frame.
string file = null;
bool found = false;
ar.ARUpdateEvent += markers =>
{
    foreach (ARMarker mkr in markers)
    {
        Console.WriteLine($"{file}: marker {mkr.ID}: {mkr.TransMatrix}");
    }
    found = true;
};
ar.Init(width, height, args[0], null, co, cam);
Console.WriteLine("camera: " + string.Join(" ", co.CameraMatrix));
for (int i = 3; i < args.Length; i++)
{
    file = args[i];
    byte[] frame = File.ReadAllBytes(file);
    if (frame.Length != cam.Stride * height)
    {
        Console.WriteLine($"{file}: not a {width}x{height} BGRX frame");
        continue;
    }
    found = false;
    // found is read right after this call, so the handler has to run within it.
    co.UpdateCamera(frame);
    if (!found)
    {
        Console.WriteLine($"{file}: no marker");
    }
}
ar.Destroy(co);
return 0;

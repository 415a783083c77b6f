using System.Numerics;
using Silk.NET.Input;
using Solvafen.App.Studio;
using Solvafen.Core.Games;

namespace Solvafen.App;

// Membri che altre issue riempiono: qui solo la firma che i chiamanti usano,
// con il corpo più piccolo possibile; ciascuno dice quale issue lo scrive.
public sealed partial class GameApp
{

    private bool StudioEnabled => false;                       // [studio]
    private void StudioKey() { }                               // [studio]
    private bool StudioKeyDown(Key key, bool shift) => false;  // [studio]
    private void CloseStudio() { }                             // [studio]
    private void StopExport(string status) { }                 // [studio]
    private void StartExport() { }                             // [studio]
    private void AddCamKey() { }                               // [studio]
    private void RemoveNearestKey() { }                        // [studio]
    private void JumpKey(int direction) { }                    // [studio]
    private void StepFrames(int frames) { }                    // [studio]
    private void TogglePreview() { }                           // [studio]
    private void CameraFromKeys() { }                          // [studio]
    private void ApplyCam(CamKey key) { }                      // [studio]
    private double MarkIn => 0;                                // [studio]
    private double MarkOut => 0;                               // [studio]
    private double StudioStart => 0;                           // [studio]

    private void DrawOnlineScreen() { }                        // [online]
}

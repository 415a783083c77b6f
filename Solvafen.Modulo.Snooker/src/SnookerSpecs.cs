/*
 * Holds snooker's fixed table and ball dimensions, ball indices from cue to black, point values,
 * colour spots and the red rack layout. Everything is static values and pure functions over those
 * indices. Positions give length along the table first, centred at zero, then the offset across
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using G = System.Numerics;
using S = Solvafen.Core.Specs;
namespace Solvafen.Modulo.Snooker;

public static class SnookerSpecs
{
    public const int Cue=0,FirstRed=1,LastRed=15,Yellow=16,Green=17,Brown=18,Blue=19,Pink=20,Black=21,BallCount=22;
    public const double DRadius=0.292;
    public static S.TableSpec Table{get;}=new(){PlayLength=3.569,PlayWidth=1.778,CushionNoseHeight=0.0365,CushionRubberWidth=0.05,
     RailWidth=0.125,RailTopHeight=0.05,SlateThickness=0.045,HeightFromFloor=0.864,
     HasPockets=true,CornerMouth=0.086,CornerJawAngle=135,CornerJawFillet=0.040,SideMouth=0.065,SideJawAngle=90,MiddleJawFillet=0.020,CornerHoleRadius=0.045,SideHoleRadius=0.045,CornerHoleOffset=0.030,SideHoleOffset=0.055};
    public static S.BallSpec Ball{get;}=new(){Diameter=0.0525,Mass=0.142};
    public static IReadOnlyList<S.BallSpec> Balls{get;}=[..Enumerable.Repeat(Ball,BallCount)];
    public static bool IsRed(int ball)=>ball>=FirstRed&&ball<=LastRed;
    public static bool IsColour(int ball)=>ball>=Yellow&&ball<=Black;
    /// <summary>
    /// Colours score by offset from pink, so yellow gives 16-20+6=2 up to black 7. Reds score 1,
    /// and the cue or any other index scores 0.
    /// </summary>
    public static int Value(int ball)=>IsRed(ball)?1:IsColour(ball)?ball-Pink+6:0;
    /// <summary>
    /// Any unmatched index, including out-of-range ones, gets the red name.
    /// </summary>
    public static string Name(int ball)=>ball switch{Cue=>Core.Lingue.L.T("bianca"),Yellow=>Core.Lingue.L.T("gialla"),Green=>Core.Lingue.L.T("verde"),Brown=>Core.Lingue.L.T("marrone"),Blue=>Core.Lingue.L.T("blu"),Pink=>Core.Lingue.L.T("rosa"),Black=>Core.Lingue.L.T("nera"),_=>Core.Lingue.L.T("rossa")};
    public static double BaulkX=>-Table.HalfLength+.737;
    public static G.Vector2 Spot(int colour)=>colour switch{Yellow=>new((float)BaulkX,(float)DRadius),Green=>new((float)BaulkX,-(float)DRadius),Brown=>new((float)BaulkX,0),Blue=>G.Vector2.Zero,Pink=>new((float)(Table.HalfLength/2),0),Black=>new((float)(Table.HalfLength-.324),0),_=>throw new ArgumentOutOfRangeException(nameof(colour))};
    public static IEnumerable<int> Colours=>Enumerable.Range(Yellow,6);
    /// <summary>
    /// Lays 15 reds in five rows of 1 to 5, apex just past the pink spot. Rows step by d·√3/2 and
    /// are centred across the table, so row 2 gets -d, 0, d. The small additions to d and x leave
    /// gaps between balls.
    /// </summary>
    public static (int,double,double)[] RedsRack(){double d=Ball.Diameter+.0002,x=Spot(Pink).X+Ball.Diameter+.0005;var r=new (int,double,double)[LastRed];int n=0;for(int row=0;row<5;row++)for(int i=0;i<=row;i++,n++)r[n]=(FirstRed+n,x+row*d*Math.Sqrt(3)/2,(i-row/2.0)*d);return r;}
    /// <summary>
    /// True on the baulk side of the DRadius circle around the brown spot, edge included.
    /// </summary>
    public static bool InD(double x,double z){double dx=x-BaulkX;return dx<=0&&dx*dx+z*z<=DRadius*DRadius;}
}
public enum SnookerTarget{Red,AnyColour,Sequence}

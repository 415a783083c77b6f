/*
 * Registers the Boccette game with the host through IGameModule. CreateSession builds a
 * BoccetteSession over a new Simulation set up from BoccetteSpecs (table, boccetta, pin, castello
 * and ball list) plus the caller's physics and environment, and the session keeps a reference to
 * this module. The rules texts and the asset sizes the catalog needs are also derived here, with
 * every user-facing string passed through L.T.
 */
using Solvafen.Core.Lingue;
using System.Collections.Generic;
using System.Numerics;
using Solvafen.Core.Geometry;
using Solvafen.Core.Games;
using Solvafen.Core.Physics;
using Solvafen.Core.Specs;

namespace Solvafen.Modulo.Boccette
{
    /// <summary>Manual FIBiS Boccette with pockets.</summary>
    public sealed class BoccetteModule : IGameModule
    {
        /// <summary>
        /// Stable key for the game; unlike Name and Description it is not passed through L.T.
        /// </summary>
        public string Id => "boccette";
        public string Name => L.T("Boccette (5 birilli, con buche)");

        public string Description
            => L.T("A mano, FIBiS: 4 boccette a testa, accosto al pallino (1/3/5/8), birilli 2/4 (5 il rosso da solo), buche 2.");

        public bool Available => true;

        /// <summary>
        /// Each call builds a new Simulation and calls BoccetteSpecs.Castello() again; only physics
        /// and environment come from the caller.
        /// </summary>
        public IGameSession CreateSession(TableEnvironment environment, PhysicsParams physics)
            => new BoccetteSession(new Simulation(BoccetteSpecs.Table, BoccetteSpecs.Boccetta,
                BoccetteSpecs.Pin, physics, environment, BoccetteSpecs.Castello(), BoccetteSpecs.Balls), this);

        /// <summary>
        /// Expression-bodied, so the array and all its L.T lookups are rebuilt on every read; each
        /// body is several L.T fragments joined with +.
        /// </summary>
        public IReadOnlyList<(string Title, string Text)> Rules => new[]
        {
            (L.T("Punti (FIBiS, Boccette con buche)"),
                L.T("Accosto a fine giocata: le tue boccette più vicine al pallino della migliore avversaria valgono 1 / 3 / 5 / 8. ")
              + L.T("Birilli: laterali 2, rosso 4, rosso da solo 5; +1 ciascuno se la tua boccetta tocca prima una sponda. ")
              + L.T("Contano se li abbattono il pallino o le boccette avversarie DOPO una sponda (o di carambola); ")
              + L.T("dritti sui birilli (friso, fisso) o con le tue boccette vanno all'avversario. Boccetta avversaria in buca 2.")),
            (L.T("Tiri irregolari: boccetta annullata e tavolo rimesso com'era"),
                L.T("Abbattere i birilli con la propria boccetta - toccare una sponda lunga nel quadrato inferiore - ")
              + L.T("bocciare una bilia non del tutto oltre la mezzeria. All'acchito il pallino va colpito direttamente.")),
            (L.T("Tiro a mano"),
                L.T("Click sul panno (prima della riga a 20 cm) per scegliere da dove lasciare la boccetta. Forza = velocità ")
              + L.T("della boccetta. Punto alto = la boccetta rotola subito, basso = striscia; laterale = effetto.")),
        };

        public IEnumerable<AssetCatalog.AssetDef> Assets
        {
            get
            {
                // Balls get a cube of their diameter and pins a box of belly diameter by height by
                // belly diameter; the last AssetDef argument names the reference point, sphere
                // centre for balls and base centre for pins.
                float db = (float)BoccetteSpecs.Boccetta.Diameter;
                float dp = (float)BoccetteSpecs.PallinoSpec.Diameter;
                var pin = BoccetteSpecs.Pin;
                var size = new Vector3((float)pin.BellyDiameter, (float)pin.Height, (float)pin.BellyDiameter);
                // The pallino material is built here with its own colour values rather than taken
                // from Materials.
                return new[]
                {
                    new AssetCatalog.AssetDef("Boccetta_Bianca", new Vector3(db, db, db), Materials.BiliaBianca, "centro della sfera"),
                    new AssetCatalog.AssetDef("Boccetta_Rossa", new Vector3(db, db, db), Materials.BiliaRossa, "centro della sfera"),
                    new AssetCatalog.AssetDef("Pallino_Blu", new Vector3(dp, dp, dp), new Material("Pallino_Blu", new Vector4(0.02f, 0.10f, 0.55f, 1f), 0.08f, 0f), "centro della sfera"),
                    new AssetCatalog.AssetDef("Birillo_Boccette_Bianco", size, Materials.BirilloBianco, "centro della base d'appoggio"),
                    new AssetCatalog.AssetDef("Birillo_Boccette_Rosso", size, Materials.BirilloRosso, "centro della base d'appoggio"),
                };
            }
        }
    }
}

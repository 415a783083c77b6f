/*
 * Lists the three boccette stages: pallino placement, acchito and gioco.
 */
namespace Solvafen.Modulo.Boccette;

public enum BoccetteStage { PallinoPlacement, Acchito, Gioco }

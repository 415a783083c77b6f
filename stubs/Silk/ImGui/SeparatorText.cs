// Parte del sostituto del pacchetto Silk.NET.OpenGL.Extensions.ImGui, che il registro NuGet non serve:
// ImGui.NET 1.89.1 non ha ImGui.SeparatorText (arrivato con Dear ImGui 1.89.4), qui aggiunto come
// estensione statica di ImGui (C# 14), così chi lo chiama compila senza cambiare.
namespace ImGuiNET;

public static class ImGuiSeparatorTextExtension
{
    extension(ImGui)
    {
        /// <summary>Un'etichetta seguita da una linea di separazione; il testo dopo "##" non si vede.</summary>
        public static void SeparatorText(string label)
        {
            int hidden = label.IndexOf("##", StringComparison.Ordinal);
            string text = hidden >= 0 ? label[..hidden] : label;
            if (text.Length > 0) ImGui.TextUnformatted(text);
            ImGui.Separator();
        }
    }
}

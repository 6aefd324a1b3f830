namespace MeshAssistant
{
    /// <summary>
    /// Endereços fixos do painel de suporte usados pelo viewer.
    /// </summary>
    public static class LanbetraSecurity
    {
        /// <summary>
        /// Central de suporte na web. ResolveSmartUrl troca o host pelo painel local quando ele está ativado nas configurações e responde.
        /// </summary>
        public const string ViewerDashboardUrl = "https://suporte.remote-help.example/";
    }
}

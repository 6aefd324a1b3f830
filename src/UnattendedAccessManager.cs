using System.Collections.Generic;

namespace MeshAssistant
{
    /// <summary>
    /// Gerenciador de acesso remoto não supervisionado que autoriza a conexão automática de viewers remotos
    /// quando a senha corporativa correta é fornecida no handshake. Aplica perfis técnicos de performance.
    /// </summary>
    public static class UnattendedAccessManager
    {
        /// <summary>
        /// Verifica se uma senha candidata coincide com a senha de acesso não supervisionado configurada.
        /// </summary>
        public static bool IsPasswordValid(string candidatePassword)
        {
            if (string.IsNullOrEmpty(candidatePassword))
                return false;

            // The setting is read on every call, so turning unattended access off takes effect for
            // the next check.
            if (!LanbetraSettings.UnattendedAccessEnabled)
                return false;

            return LanbetraSettings.VerifyUnattendedPassword(candidatePassword);
        }

        /// <summary>
        /// Verifica se um objeto JSON/dicionário de requisição remota contém senha válida para autorizar acesso.
        /// </summary>
        public static bool TryAuthorizeFromDictionary(Dictionary<string, object> dict)
        {
            if (dict == null)
                return false;
            if (!LanbetraSettings.UnattendedAccessEnabled)
                return false;

            // Keys are tried in this order, and the first one holding a valid password authorizes
            // access. Non-string values are skipped.
            string[] fields = { "password", "unattendedPassword", "unattended_password", "accessKey" };
            foreach (var f in fields)
            {
                if (dict.ContainsKey(f) && dict[f] is string s && IsPasswordValid(s))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ajusta as configurações de compressão JPEG e intervalos de captura de frames do agente
        /// com base no perfil de performance configurado (Rápido, Equilibrado, Qualidade Máxima).
        /// </summary>
        public static void ApplyPerformanceSettings(ref int compression, ref int frameRate)
        {
            // Modes outside 0 to 2 leave both ref values as the caller passed them.
            switch (LanbetraSettings.PerformanceMode)
            {
                // Each recognized mode sets both values together.
                case 0: // Modo Rápido
                    compression = 20;
                    frameRate = 50;
                    break;
                case 1: // Equilibrado
                    compression = 50;
                    frameRate = 100;
                    break;
                case 2: // Qualidade Máxima
                    compression = 80;
                    frameRate = 150;
                    break;
            }
        }
    }
}

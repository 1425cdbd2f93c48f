using System.Collections.Generic;

namespace WebReceiverCore
{
    /// <summary>
    /// Tabelas do protocolo das centrais (códigos de retorno, tipos e nomes usados no JSON).
    /// </summary>
    public static class Const
    {
        public enum DevType
        {
            EAA02 = 0,
            ET100 = 2,
            EAA01 = 4,
            EGTP = 5,
            ESW16 = 7
        }

        // Status de retorno (data[7] != 0) dos comandos de zona, partição e PGM
        public static readonly string[] ZONE_CALLBACK = { "ok", "invalid zone", "wrong password", "zone not bypassable", "invalid command" };
        public static readonly string[] PARTITION_CALLBACK = { "ok", "invalid partition", "wrong password", "open zone", "partition disabled", "invalid command" };
        public static readonly string[] PGM_CALLBACK = { "ok", "invalid pgm", "wrong password", "invalid command" };

        // Sub-comando de arme (ServerToCentral.Partition) -> status
        public static readonly Dictionary<int, string> STATUS_PARTITION_SCMD = new Dictionary<int, string>
        {
            { 2, "armada" }, { 3, "stay" }, { 4, "sleep" }, { 5, "desarmada" }
        };

        // Comando Paradox (ServerToCentral.ModIpParadoxMgSp.ArmDisarm) -> status
        public static readonly Dictionary<int, string> PARADOX_STATUS_PARTITION_SCMD = new Dictionary<int, string>
        {
            { 2, "stay" }, { 3, "sleep" }, { 4, "armada" }, { 5, "desarmada" }
        };

        public static readonly string[] STATUS_ARRAY = { "fechada", "aberta" };

        public static readonly Dictionary<int, string> TIPO_ARRAY = new Dictionary<int, string>
        {
            { 0, "desabilitada" }, { 1, "imediata" }, { 2, "temporizada" }, { 3, "seguidora" },
            { 4, "24h" }, { 5, "panico" }, { 6, "incendio" }, { 7, "emergencia" }
        };

        public static readonly Dictionary<string, string> TIPO_ARRAY_WEB = new Dictionary<string, string>
        {
            { "desabilitada", "Desabilitada" }, { "imediata", "Imediata" }, { "temporizada", "Temporizada" },
            { "seguidora", "Seguidora" }, { "24h", "24 horas" }, { "panico", "Pânico" }, { "incendio", "Incêndio" },
            { "emergencia", "Emergência médica" }
        };

        // Tipo de dispositivo sem fio (zonas e controles remotos)
        public static readonly string[] DISP_TIPO_ARRAY =
        {
            "fio", "mag915", "remote915", "pir915", "remote433", "indefinido", "indefinido", "remote433rad", "mag433", "pir433"
        };

        public static readonly Dictionary<int, string> ZONE_ALARM_MODE = new Dictionary<int, string>
        {
            { 0, "audivel" }, { 1, "silencioso" }, { 2, "chime" }, { 3, "desativado" }
        };

        public static readonly Dictionary<string, string> ZONE_ALARM_MODE_WEB = new Dictionary<string, string>
        {
            { "audivel", "Audível" }, { "silencioso", "Silencioso" }, { "chime", "Chime" }, { "desativado", "Desativado" }
        };

        public static readonly Dictionary<int, string> ZONE_WIRE_MODE = new Dictionary<int, string>
        {
            { 0, "nao" }, { 1, "sim" }, { 2, "nobreak" }
        };

        public static readonly Dictionary<string, string> ZONE_WIRE_MODE_WEB = new Dictionary<string, string>
        {
            { "nao", "Não" }, { "sim", "Sim" }, { "nobreak", "Sim (nobreak)" }
        };

        public static readonly Dictionary<byte, string> DAYS_OF_WEEK = new Dictionary<byte, string>
        {
            { 0x01, "domingo" }, { 0x02, "segunda" }, { 0x04, "terca" }, { 0x08, "quarta" },
            { 0x10, "quinta" }, { 0x20, "sexta" }, { 0x40, "sabado" }
        };

        public static readonly Dictionary<int, string> AUTO_ARME = new Dictionary<int, string>
        {
            { 0, "desabilitado" }, { 1, "armada" }, { 2, "stay" }, { 3, "sleep" }
        };

        public static readonly Dictionary<string, string> AUTO_ARME_WEB = new Dictionary<string, string>
        {
            { "desabilitado", "Desabilitado" }, { "armada", "Armar" }, { "stay", "Stay" }, { "sleep", "Sleep" }
        };

        public static readonly Dictionary<int, string> BIND_MODE = new Dictionary<int, string>
        {
            { 0, "desabilitado" }, { 1, "todas" }, { 2, "qualquer" }
        };

        public static readonly Dictionary<byte, string> PERMISSION_MASK = new Dictionary<byte, string>
        {
            { 0x01, "armar" }, { 0x02, "desarmar" }, { 0x04, "stay" }, { 0x08, "sleep" },
            { 0x10, "bypass" }, { 0x20, "pgm" }, { 0x40, "coacao" }, { 0x80, "programar" }
        };

        public static readonly Dictionary<string, string> PERMISSION_MASK_WEB = new Dictionary<string, string>
        {
            { "armar", "Armar" }, { "desarmar", "Desarmar" }, { "stay", "Armar stay" }, { "sleep", "Armar sleep" },
            { "bypass", "Anular zonas" }, { "pgm", "Acionar PGM" }, { "coacao", "Coação" }, { "programar", "Programar" }
        };

        public static readonly Dictionary<byte, string> PERMISSION2_MASK = new Dictionary<byte, string>
        {
            { 0x01, "armeForcado" }, { 0x02, "acessoRemoto" }
        };

        public static readonly Dictionary<string, string> PERMISSION2_MASK_WEB = new Dictionary<string, string>
        {
            { "armeForcado", "Arme forçado" }, { "acessoRemoto", "Acesso remoto" }
        };

        public static readonly Dictionary<int, string> USER_PRIVILEGE = new Dictionary<int, string>
        {
            { 0, "usuario" }, { 1, "mestre" }, { 2, "instalador" }, { 3, "coacao" }
        };

        // Função do botão do controle remoto (nibble)
        public static readonly Dictionary<int, string> FUNC_CR_BUTTON = new Dictionary<int, string>
        {
            { 0, "nenhuma" }, { 1, "armar" }, { 2, "desarmar" }, { 3, "armar/desarmar" }, { 4, "stay" },
            { 5, "sleep" }, { 6, "panico" }, { 7, "panico silencioso" }, { 8, "pgm 1" }, { 9, "pgm 2" },
            { 10, "pgm 3" }, { 11, "pgm 4" }, { 12, "pgm 5" }, { 13, "pgm 6" }, { 14, "pgm 7" }, { 15, "pgm 8" }
        };

        public static readonly Dictionary<string, string> FUNC_CR_BUTTON_WEB = new Dictionary<string, string>
        {
            { "nenhuma", "Nenhuma" }, { "armar", "Armar" }, { "desarmar", "Desarmar" }, { "armar/desarmar", "Armar/Desarmar" },
            { "stay", "Stay" }, { "sleep", "Sleep" }, { "panico", "Pânico" }, { "panico silencioso", "Pânico silencioso" },
            { "pgm 1", "PGM 1" }, { "pgm 2", "PGM 2" }, { "pgm 3", "PGM 3" }, { "pgm 4", "PGM 4" },
            { "pgm 5", "PGM 5" }, { "pgm 6", "PGM 6" }, { "pgm 7", "PGM 7" }, { "pgm 8", "PGM 8" }
        };

        // Nome dos botões do controle remoto 915
        public static readonly string[] CR_BUTTON_TYPE = { "cadeado fechado", "cadeado aberto", "casa", "estrela" };

        public static readonly Dictionary<int, string> PGM_OPTIONS = new Dictionary<int, string>
        {
            { 0, "pulsado" }, { 1, "retencao" }, { 2, "alternado" }, { 3, "seguidor" }
        };

        public static readonly Dictionary<int, string> PGM_ASSIGN = new Dictionary<int, string>
        {
            { 0, "nenhum" }, { 1, "sirene 1" }, { 2, "sirene 2" }
        };

        public static readonly Dictionary<int, string> PGM_ACTIVATION_MODE = new Dictionary<int, string>
        {
            { 0, "desabilitado" }, { 1, "evento" }, { 2, "restauro" }, { 3, "evento e restauro" }
        };

        public static readonly Dictionary<byte, string> SYSTEM_BEEP = new Dictionary<byte, string>
        {
            { 0, "teclado" }, { 1, "sirene" }, { 2, "controle remoto" }
        };

        // Códigos Contact ID para o evento da PGM
        public static readonly Dictionary<int, string> EVENT_CODE = new Dictionary<int, string>
        {
            { 110, "Incêndio" }, { 120, "Pânico" }, { 121, "Coação" }, { 130, "Disparo de alarme" },
            { 301, "Falta de AC" }, { 302, "Bateria baixa" }, { 401, "Arme/desarme por usuário" },
            { 570, "Bypass de zona" }
        };

        // Sub-comandos de monitoramento (0x85) de escrita e de leitura
        public static readonly int[] monitoring_comandosSetArray = { 1, 3, 5, 6, 8, 10, 12, 13, 15, 17, 20, 22, 24, 26, 28, 30, 32, 34 };
        public static readonly int[] monitoring_comandosGetArray = { 0, 2, 4, 7, 9, 11, 14, 16, 19, 21, 23, 25, 27, 29, 31, 33 };
    }
}

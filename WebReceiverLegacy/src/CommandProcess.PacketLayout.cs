using CommonLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimpleTcp;
using System.Timers;
using WebReceiverCore;

namespace WebReceiverLegacy {
    partial class CommandProcess {

        #region [.private.]
        /// <summary>
        /// Member values are fixed byte positions in a packet. Each one follows the previous, so
        /// inserting or reordering a member shifts every later position.
        /// </summary>
        enum PKT {
            /// <summary>
            /// Starts at 3, so positions 0 to 2 fall outside this enum.
            /// </summary>
            HORA = 3,      // Hora
            MIN,      // Minuto
            SEG,      // Segundo
            DIA,      // Dia
            MES,      // Mes
            ANO,      // Ano
            BAT,      // Niv Bat.
            P1,       // P1
            P2,       // P2
            P3,       // P3
            P4,       // P4
            PGM,      // PGM
            OPERADORA,      // Operadora
            GPRS,     // Nivel de Sinal GPRS
            IP1,     // I1
            IP2,     // I2
            /// <summary>
            /// Each account takes two adjacent bytes, the Hi byte first (Conta A: 19 and 20).
            /// </summary>
            H_CONTA_A,    // Conta A (Hi)
            L_CONTA_A,    // Conta A (Lo)
            H_CONTA_B,    // Conta B (Hi)
            L_CONTA_B,    // Conta B (Lo)
            H_CONTA_C,    // Conta C (Hi)
            L_CONTA_C,    // Conta C (Lo)
            H_CONTA_D,    // Conta D (Hi)
            L_CONTA_D,    // Conta D (Lo)
            PART_1,       // Setores 1 a 4
            PART_2,       // Setores 5 a 8
            PART_3,       // Setores 9 a 12
            PART_4,       // Setores 13 a 16
            /// <summary>
            /// Ends up at 31.
            /// </summary>
            STATUS_ZONAS
        };
        #endregion
    }
}

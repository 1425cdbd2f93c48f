// Stand-in for an alarm panel (continued from Panel.cs): the reply to each command the receiver sends, per
// (cmd, sub), laid out as the receiver's decoder for that cmd/sub reads it (status 0, a small state of
// partitions, zones and PGMs), and the IP-module frames (cmd 0x05 / 0x0A) of the Paradox MG/SP, DRALELIN
// and Contact ID module models (ModIp, given in the get_model (0,2) reply). Panel.cs holds the fixed replies of
// the panel's own commands; this file adds the configuration (0x80..0x8C), firmware version and module frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandIns
{
    public partial class PanelStandIn
    {
        // Estado dos frames do módulo IP: modo de cada partição (2 armada, 3 stay, 4 sleep, 5 desarmada),
        // zonas e PGMs; começa como as respostas fixas do Panel.cs (partição 1 armada, zona 1 aberta, PGM 1 ligada)
        public int[] EstadoParticoes { get; } = { 2, 5 };
        public bool[] ZonasAbertas { get; } = { true, false, false, false };
        public bool[] ZonasAnuladas { get; } = new bool[4];
        public bool[] EstadoPgms { get; } = { true, false };

        // Valores do monitoramento (0x85) por sub-comando de leitura
        private readonly Dictionary<int, byte[]> monitoramento = new Dictionary<int, byte[]>
        {
            { 0, new byte[] { 1 } }, { 2, Encoding.ASCII.GetBytes("127.0.0.1") }, { 4, new byte[] { 0x29, 0x23 } },
            { 7, new byte[] { 0 } }, { 9, new byte[0] }, { 11, new byte[] { 0x2A, 0x23 } }, { 33, new byte[] { 0 } },
            { 14, new byte[] { (byte)'D' } }, { 16, new byte[] { 0 } }, { 19, new byte[] { 0 } }, { 21, new byte[0] },
            { 23, new byte[0] }, { 25, new byte[0] }, { 31, new byte[] { 0xFF, 0xFF } }, { 27, new byte[] { 0 } }, { 29, new byte[] { 0 } }
        };
        private string ntp = "pool.ntp.br";
        private byte[] fuso = { 8, 0 };
        private byte[] display = Encoding.ASCII.GetBytes("Lorrevio\0\0\0\0\0\0\0\0Central\0\0\0\0\0\0\0\0\0");

        private static byte[] Nome(string nome)
        {
            var b = new byte[16];
            Encoding.ASCII.GetBytes(nome).CopyTo(b, 0);
            return b;
        }

        private static byte[] Bytes(params object[] partes)
        {
            var r = new List<byte>();
            foreach (var p in partes)
            {
                if (p is byte[] a) r.AddRange(a);
                else r.Add(Convert.ToByte(p));
            }
            return r.ToArray();
        }

        private static byte[] Le16(int v) => new[] { (byte)v, (byte)(v >> 8) };

        private static byte[] Le32(int v) => BitConverter.GetBytes(v);

        private void AddReplies(Dictionary<(int, int), Func<byte[], (int, byte[])?>> r)
        {
            int agora = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Frames do módulo IP (5,0): Paradox (37 bytes) ou DRALELIN
            r[(5, 0)] = req =>
            {
                var f = ModIp == 3 ? Paradox(req) : ModIp == 2 ? Dralelin(req) : null;
                return f == null ? null : (0, f);
            };

            // Versão do firmware (8,0)
            r[(8, 0)] = req => (0, Fw);

            // Configuração: leituras com o layout do decodificador; escritas, vínculos e resets [índice, 0]
            foreach (var (cmd, subs) in new (int, int[])[] { (0x80, new[] { 1, 2, 4, 5 }), (0x81, new[] { 1, 4, 5 }), (0x82, new[] { 1, 2, 4, 5 }),
                (0x83, new[] { 1, 3, 4 }), (0x84, new[] { 1, 2 }), (0x86, new[] { 1, 6 }), (0x87, new[] { 1, 4, 5 }), (0x8B, new[] { 1, 2, 4, 5 }), (0x8C, new[] { 1, 2, 4, 5 }) })
            {
                foreach (var s in subs)
                {
                    int sub = s;
                    r[(cmd, sub)] = req => (sub, new byte[] { req.Length > 0 ? req[0] : (byte)0, 0 });
                }
            }
            r[(0x80, 0)] = req => (0, Bytes(req[0], 1, 0x01, 0, 1, 1, 2, 3, Nome("Zona " + (req[0] + 1)), 0x03, 0, 0, 0xFF));
            r[(0x81, 0)] = req => (0, Bytes(req[0], req[0] < Particoes ? 1 : 0, Encoding.ASCII.GetBytes("1234"), Le16(30), Le16(60), Le16(45), Le16(0),
                22, 0, 21, 0, 6, 0, 0, 0, 0, 0, 0, Nome("Particao " + (req[0] + 1)), 0, 0, 0, 6, 30, 0));
            // usuário 1 mestre; usuário 2 com controle remoto 915 (tipo 0x20, id, funções armar/desarmar na partição 1)
            r[(0x82, 0)] = req => (0, Bytes(req[0], 0x03, 0x03, req[0] == 0 ? 1 : req[0] == 1 ? 0x20 : 0,
                req[0] == 1 ? new byte[] { 0x0C, 0x0B, 0x0A, 0, 0, 0, 0x21, 0, 1, 1, 0, 0 } : new byte[12], Nome("Usuario " + (req[0] + 1)), 0, 0, 23, 59, 0x7F, 0));
            r[(0x83, 0)] = req => (0, Bytes(req[0], 1, Le16(5), Le16(130), Le16(1), 1, 1, 0x01, Le16(0), Le16(0), 0, 0, 0));
            r[(0x84, 0)] = req => (0, Bytes(0, 50, 0, 168, 192, 0, 255, 255, 255, 1, 0, 168, 192, 8, 8, 8, 8, 30, 0));
            r[(0x86, 0)] = req => (0, Bytes(Le32((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()), Le32(agora)));
            r[(0x86, 2)] = req => (2, Encoding.ASCII.GetBytes(ntp));
            r[(0x86, 3)] = req =>
            {
                ntp = Encoding.ASCII.GetString(req, 3, req.Length - 3).TrimEnd('\0');
                return (3, new byte[] { 0 });
            };
            r[(0x86, 4)] = req => (4, fuso);
            r[(0x86, 5)] = req =>
            {
                fuso = req.Skip(3).Take(2).ToArray();
                return (5, new byte[] { 0 });
            };
            r[(0x87, 0)] = req => (0, Bytes(5, 0, 10, 10, 1, 1, 0, 3, 4, 5, 0x01, ProductId == 2 ? Le16(100) : new byte[0], 5, 5, 0));
            r[(0x87, 2)] = req => (2, display);
            r[(0x87, 3)] = req =>
            {
                display = req.Skip(3).Take(32).ToArray();
                return (3, new byte[] { 0 });
            };
            r[(0x87, 6)] = req => (6, new byte[] { 72 });
            r[(0x88, 0)] = req => (0, new byte[] { 1 });
            r[(0x8B, 0)] = req => (0, Bytes(req[0], 0x03, req[0] == 0 ? new byte[3] : new byte[] { 1, 2, 3 }, 1));
            r[(0x8C, 0)] = req => (0, Bytes(req[0], 0x03, 0, 0x01, 1, 2, 3));

            // Monitoramento (0x85): leituras devolvem o valor guardado, escritas (sub = leitura + 1) o
            // guardam (após a senha, sem o NUL final); a resposta sai após alguns ms, como numa central
            foreach (var s in monitoramento.Keys.ToArray())
            {
                int sub = s;
                r[(0x85, sub)] = req =>
                {
                    Thread.Sleep(30);
                    return (sub, monitoramento[sub]);
                };
            }
            for (int s = 1; s <= 34; s++)
            {
                int sub = s;
                if (r.ContainsKey((0x85, sub)))
                    continue;
                r[(0x85, sub)] = req =>
                {
                    Thread.Sleep(30);
                    if (monitoramento.ContainsKey(sub - 1))
                    {
                        var v = req.Skip(3).ToArray();
                        monitoramento[sub - 1] = v.Length > 2 && v[v.Length - 1] == 0 ? v.Take(v.Length - 1).ToArray() : v;
                    }
                    return (sub, new byte[] { 0 });
                };
            }
        }

        // Frame Paradox (37 bytes, soma no último): 0x5F início -> 0x00; eco do login -> 0x10;
        // leitura 0x50 (cmd em 3) -> 0x50 com o cmd em 3; comando 0x40 (cmd em 2, parâmetro em 3) -> 0x40 eco
        private byte[] Paradox(byte[] req)
        {
            var f = new byte[37];
            switch (req[0])
            {
                case 0x5F:
                    break;
                case 0x00:
                    f[0] = 0x10;
                    break;
                case 0x50:
                    f[0] = 0x50;
                    f[3] = req[3];
                    if (req[3] == 0x01)
                    {
                        // Estado das partições 1 e 2 (bytes 17 e 21): 0x01 armada, 0x02 sleep, 0x04 stay
                        for (int i = 0; i < 2 && i < EstadoParticoes.Length; i++)
                            f[17 + 4 * i] = (byte)(EstadoParticoes[i] switch { 2 => 0x01, 4 => 0x02, 3 => 0x04, _ => 0 });
                    }
                    for (int z = 0; z < ZonasAbertas.Length; z++)
                    {
                        if (req[3] == 0x00 && ZonasAbertas[z])
                            f[19 + z / 8] |= (byte)(1 << (z % 8));
                        if (req[3] == 0x02 && ZonasAnuladas[z])
                            f[4 + z] = 0x08;
                    }
                    break;
                case 0x40:
                    f[0] = 0x40;
                    f[2] = req[2];
                    f[3] = req[3];
                    int cmd = req[2], p = req[3];
                    if (cmd >= 2 && cmd <= 5)
                    {
                        for (int i = 0; i < EstadoParticoes.Length; i++)
                            if (p == 2 || p == i)
                                EstadoParticoes[i] = cmd switch { 2 => 3, 3 => 4, 4 => 2, _ => 5 };
                    }
                    else if (cmd == 0x10 && p < ZonasAnuladas.Length)
                        ZonasAnuladas[p] = !ZonasAnuladas[p];
                    else if ((cmd == 0x32 || cmd == 0x33) && p < EstadoPgms.Length)
                        EstadoPgms[p] = cmd == 0x32;
                    break;
                default:
                    return null;
            }
            f[36] = (byte)f.Take(36).Sum(b => b);
            return f;
        }

        // Frame DRALELIN [tamanho, tipo, dados..., soma]: 0xCA info, 0xC2 partições, 0xC4/0xC5 zonas
        // abertas/disparadas [nº de bytes, máscaras], 0xC6 PGMs; comandos 0xC1/0xC3/0xC7 -> 0xC0 resultado 190;
        // um frame cuja soma não confere fica sem resposta
        private byte[] Dralelin(byte[] req)
        {
            if (req[req[0]] != (byte)req.Take(req[0]).Sum(b => b))
                return null;
            byte[] dados;
            byte tipo = req[1];
            int Mascara(Func<int, bool> bit, int de) => Enumerable.Range(de, 8).Where(bit).Sum(i => 1 << (i - de));
            switch (tipo)
            {
                case 0xCA:
                    dados = Bytes(0, 0, EstadoParticoes.Length, EstadoPgms.Length, ZonasAbertas.Length, 0);
                    break;
                case 0xC2:
                    dados = Bytes(Mascara(i => i < EstadoParticoes.Length && EstadoParticoes[i] != 5, 0), Mascara(i => i < EstadoParticoes.Length && EstadoParticoes[i] != 5, 8), 0);
                    break;
                case 0xC4:
                case 0xC5:
                    int n = (ZonasAbertas.Length + 7) / 8;
                    dados = new byte[1 + n];
                    dados[0] = (byte)n;
                    for (int b = 0; b < n && tipo == 0xC4; b++)
                        dados[1 + b] = (byte)Mascara(i => i < ZonasAbertas.Length && ZonasAbertas[i], 8 * b);
                    break;
                case 0xC6:
                    dados = Bytes(Mascara(i => i < EstadoPgms.Length && EstadoPgms[i], 0), Mascara(i => i < EstadoPgms.Length && EstadoPgms[i], 8));
                    break;
                case 0xC1:
                case 0xC3:
                case 0xC7:
                    int id = req[tipo == 0xC3 ? 5 : 6] - 1;
                    if (tipo == 0xC1 && id >= 0 && id < EstadoParticoes.Length)
                        EstadoParticoes[id] = req[5] == 1 ? 2 : 5;
                    if (tipo == 0xC3 && id >= 0 && id < ZonasAnuladas.Length)
                        ZonasAnuladas[id] = true;
                    if (tipo == 0xC7 && id >= 0 && id < EstadoPgms.Length)
                        EstadoPgms[id] = req[5] == 1;
                    tipo = 0xC0;
                    dados = new byte[] { 190 };
                    break;
                default:
                    return null;
            }
            var f = Bytes((byte)(2 + dados.Length), tipo, dados, 0);
            f[f.Length - 1] = (byte)f.Take(f.Length - 1).Sum(b => b);
            return f;
        }
    }
}

/*
 * Decodes a device trouble-status frame into a JSON response object. Process decodes the frame
 * only when byte 1 is zero, passing it to GetTrouble, which fills the same JObject through a
 * dynamic reference. GetTrouble picks a 32-zone or 128-zone layout from the frame length, turns
 * zone bitmasks into lists of 1-based zone numbers, and maps status nibbles to text labels. If
 * reading fails partway, the catch block still writes every field with whatever was collected so
 * far.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class Trouble
    {
        /// <summary>
        /// Only members of response are assigned, so the caller's JObject is filled in place.
        /// </summary>
        public static void GetTrouble(byte[] data, ref dynamic response)
        {
            // Frames of 69 bytes or more use the 128-zone layout; shorter frames use the 32-zone
            // layout, whose fields end at byte 20.
            int deviceType = 32;
            if (data.Length >= 69)
                deviceType = 128;

            JArray lstSupervisao = new JArray();
            JArray lstBateria = new JArray();
            JArray lstTentativaAbertura = new JArray();
            JArray lstSistema = new JArray();
            JArray lstComunicacao = new JArray();
            JArray lstAlerta = new JArray();
            // The catch block writes these initial values if an exception occurs before they are
            // filled, so the status lists can then be empty instead of holding "ok".
            string fonteEnergia = "";
            int bateria = 0;
            int sistema = 0;
            int alerta = 0;


            try
            {



                if (deviceType == 32)
                {
                    int supervicao = Utils.ArrayToIntReverse(data, 7);
                    int bat = Utils.ArrayToIntReverse(data, 11);
                    int tentativaAbertura = Utils.ArrayToIntReverse(data, 15);
                    // The high nibble of byte 19 holds the battery flags and the low nibble holds
                    // the communication flags; in byte 20, bit 0 flags an AC failure and the high
                    // nibble holds the bell flags.
                    bateria = (data[19] & 0xF0) >> 4;
                    sistema = data[19] & 0x0F;
                    fonteEnergia = ((data[20] & 0xF) & 1) == 1 ? "AC failure" : "ok";
                    alerta = ((data[20] & 0xF0) >> 4);

                    // Bit i set in a mask means zone i+1; for example, a supervision mask of 0x5
                    // yields zones 1 and 3.
                    for (int i = 0; i < 32; i++)
                    {


                        if (((supervicao >> i) & 1) == 1)
                            lstSupervisao.Add(i + 1);

                        if (((bat >> i) & 1) == 1)
                            lstBateria.Add(i + 1);

                        if (((tentativaAbertura >> i) & 1) == 1)
                            lstTentativaAbertura.Add(i + 1);
                    }
                }

                if (deviceType == 128)
                {
                    // The three masks are 16 bytes apart, at offsets 7, 23 and 39, each read as
                    // four longs; the status bytes follow at 55 and 56.
                    long[] sup = Utils.ArrayToIntReverse128(data, 7);
                    long[] bat = Utils.ArrayToIntReverse128(data, 23);
                    long[] att = Utils.ArrayToIntReverse128(data, 39);

                    bateria = (data[55] & 0xF0) >> 4;
                    sistema = data[55] & 0x0F;
                    fonteEnergia = ((data[56] & 0xF) & 1) == 1 ? "AC failure" : "ok";
                    alerta = ((data[56] & 0xF0) >> 4);

                    for (int k = 0; k < 4; k++)
                    {
                        long a = sup[k];
                        long b = bat[k];
                        long c = att[k];

                        // The zone number is i+1+k*32; for example, k=2 and i=4 give zone 69.
                        for (int i = 0; i < 32; i++)
                        {
                            if ((a & (1 << i)) != 0)
                                lstSupervisao.Add(i + 1 + (k * 32));

                            if ((b & (1 << i)) != 0)
                                lstBateria.Add(i + 1 + (k * 32));

                            if ((c & (1 << i)) != 0)
                                lstTentativaAbertura.Add(i + 1 + (k * 32));
                        }
                    }
                }

                // Several communication flags can appear together, and "ok" is added only when
                // none of bits 0 to 2 is set, so a value of 8 alone also reports "ok".
                if ((sistema & 1) == 1)
                    lstComunicacao.Add("mon 1");

                if ((sistema & 2) == 2)
                    lstComunicacao.Add("mon 2");

                if ((sistema & 4) == 4)
                    lstComunicacao.Add("cloud");

                if (lstComunicacao.Count == 0)
                    lstComunicacao.Add("ok");


                // The battery nibble feeds the systemBattery list; for example, a value of 3 gives
                // ["low", "no battery"].
                if ((bateria & 1) == 1)
                    lstSistema.Add("low");

                if ((bateria & 2) == 2)
                    lstSistema.Add("no battery");

                if ((bateria & 4) == 4)
                    lstSistema.Add("failure");

                if (lstSistema.Count == 0)
                    lstSistema.Add("ok");


                // Bit 0 gives "open" and bit 1 gives "short", so a value of 3 reports both.
                if ((alerta & 1) == 1)
                    lstAlerta.Add("open");

                if ((alerta & 2) == 2)
                    lstAlerta.Add("short");


                if (lstAlerta.Count == 0)
                    lstAlerta.Add("ok");

                // STATUS
                response.cmd = "get_status";

                // SUPERVISIONADA
                response.zoneSupervision = lstSupervisao;

                // BATERIA SEM FIO
                response.zoneBattery = lstBateria;

                // TENTATIVA DE ABERTURA
                response.zoneTamper = lstTentativaAbertura;

                // BATERIA SISTEMA
                response.systemBattery = lstSistema;

                // COMUNICAÇÃO
                response.communication = lstComunicacao;

                // TIPO DE ALERTA
                response.bell = lstAlerta;

                // FONTE DE ENERGIA
                response.powerSupply = fonteEnergia;
            }
            catch (Exception ex)
            {
                // The catch block writes the same fields as the success path, so callers get a
                // response of the same shape with partial data.
                Utils.PrintError("Trouble error: " + ex.Message);

                // STATUS
                response.cmd = "get_status";

                // SUPERVISIONADA
                response.zoneSupervision = lstSupervisao;

                // BATERIA SEM FIO
                response.zoneBattery = lstBateria;

                // TENTATIVA DE ABERTURA
                response.zoneTamper = lstTentativaAbertura;

                // BATERIA SISTEMA
                response.systemBattery = lstSistema;

                // COMUNICAÇÃO
                response.communication = lstComunicacao;

                // TIPO DE ALERTA
                response.bell = lstAlerta;

                // FONTE DE ENERGIA
                response.powerSupply = fonteEnergia;
            }

        }

        public static JObject Process(byte[] data)
        {
            dynamic response = new JObject();

            // Byte 1 chooses the decoding; for any value other than 0x00, an empty JObject is
            // returned.
            if (data[1] == 0x00)
                GetTrouble(data, ref response);


            return response;
        }
    }
}

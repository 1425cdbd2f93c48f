using System;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    class FwUpdate
    {
        public static void Get(Central central, dynamic json)
        {
            try
            {
                //achar a senha correta e transformar em array de bytes
                byte[] dataSend = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);

                //montar o comando do usuario+senha
                byte[] packageSend = CoreUtils.CmdCabecalhoLorrevio(0x88, 0, dataSend.Length, central);
                Array.Copy(dataSend, 0, packageSend, 7, dataSend.Length);

                //enviar via central
                central.Send(packageSend);
            }
            catch (Exception ex)
            {
                throw new Errors.InvalidCommandException("Privilege.Get(): " + ex.Message);
            }

        }
        public static void Process(Central central, dynamic json)
        {

            // Only config_privilege_get is accepted; any other cmd throws.
            if ((string)json.cmd == "config_privilege_get")
                Get(central, json);
            else
                throw new Errors.InvalidCommandException();
        }
        public static void Upload(Central central, dynamic json)
        {
            try
            {
                //Payload do firmware firmware enviado em base64
                byte[] aux = Convert.FromBase64String((string)json.payload);

                int size = (int)json.size;

                //O tamanho é enviado em dois bytes e deve comportar o payload recebido
                if (size < 0 || size > 0xFFFF || aux.Length > size)
                    throw new Errors.InvalidCommandException("invalid size");

                // Layout: bytes 0-1 packet number, 2-3 size, 4 banks, then size data bytes, then 4
                // CRC bytes; e.g. size 100 gives 109 bytes, with the CRC at 105-108.
                byte[] payload = new byte[size + 9];


                // Data shorter than size leaves the rest zero-filled, and that padding is covered
                // by the CRC.
                Array.Copy(aux, 0, payload, 5, aux.Length);
                //Byte baixo do numero do pacote
                payload[0] = (byte)((int)(json.packetNumber) & 0xFF);

                //Byte alto do numero do pacote
                payload[1] = (byte)(((int)(json.packetNumber) >> 8) & 0xFF);

                //O packet number 3 desse comando é o tamanho(size) do pacote
                payload[2] = (byte)((int)(json.size) & 0xFF);

                payload[3] = (byte)(((int)(json.size) >> 8) & 0xFF);

                ///////////////////Preenchimento do pacote/////////////////////////////
                //Verificar se o objeto que representa um payload existe
                if (Lorrevio.CommonLib.Utils.HasOwnProperty(json, "banks") == true)
                        payload[4] = json.banks;

                // Under 128 bytes the banks byte is always 1, overriding any banks value sent.
                if ((int)json.size < 128)
                    payload[4] = 0x01;

                //  Computar CRC de todo o array e guardar a informação em quatro bytes para envio
                byte[] crc32 = CoreUtils.ComputeCRC32(payload, payload.Length - 4); //notar que o payload ira desconsidarar os ultimos 4 bytes

                // The CRC covers every byte before it, so it must be written after all other
                // fields are set.
                for (int i = 0; i < 4; i++)
                {
                    payload[payload.Length - 4 + i] = crc32[i];
                }

                var packet = CoreUtils.CmdCabecalhoLorrevio(0x08, 0x04, payload.Length, central);
                // The payload starts at offset 7, after the header.
                Array.Copy(payload, 0, packet, 7, payload.Length);

                //Envio do pacote contendo o payload
                central.Send(packet);


            }
            catch (Exception ex)
            {
                throw new Errors.InvalidCommandException("Firmware.Upload(): " + ex.Message);
            }

        }
        public static void Commit(Central central)
        {
            try
            {
                // Commit carries no payload; this command tells the unit to apply the uploaded
                // firmware.
                var packet = CoreUtils.CmdCabecalhoLorrevio(0x08, 0x05, 0, central);
                central.Send(packet);
            }
            catch (Exception e)
            {
                throw new Errors.InvalidCommandException("Firmware.Commit(): " + e.Message);
            }

        }

    }
}

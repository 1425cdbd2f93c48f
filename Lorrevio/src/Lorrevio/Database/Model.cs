/*
 * Static catalog of supported products. The Modelo enum gives each product a numeric id, and
 * ProductParams holds its capacities at the array index equal to that id. Lookups go by exact
 * name, by id, or by substring of the name. The substring lookup returns the array index, which
 * stays a valid id only while each entry sits at its enum value. CentralModuloIp labels the
 * central an IP module is attached to.
 */
namespace Lorrevio.Database
{
    /// <summary>
    /// Values 0 to 7 double as ProductParams indexes and as the product id passed to
    /// GetByProductId.
    /// </summary>
    public enum Modelo
    {
        CWR_128, // 0
        MODULO_IP_ALARME, // 1
        CWR_32, // 2
        MODULO_IP_CDB, // 3
        CWR_HIBRIDA, // 4
        CWR_32i, // 5
        MODULO_GPRS_CID, // 6
        CWR_128i, // 7
        /// <summary>
        /// Pro and BellCalibration share CWR_32's value 2, so (Modelo)2 equals all three and no
        /// separate table entry exists for them.
        /// </summary>
        Pro = CWR_32, // familia _32 com valor de chamada da sirene
        BellCalibration = CWR_32, // familia _32 com calibracao da sirene
    };
    public struct ProductParams_t
    {
        public uint zones;
        public uint partitions;
        public uint users;
        public uint pgms;
        public Modelo modelo;
        public string model_string;
        public int WireZonesNumber;
        public int BellsNumber;
        public int KeypadsNumber;
        public int WireKeypadsNumber;
        public bool OnboardKeypad;
        public bool GprsSupported;
    };
    public class Model
    {
        /// <summary>
        /// Entry i must have modelo i. The module entries leave the bell, keypad and wired counts
        /// at 0 and their flags false.
        /// </summary>
        public static ProductParams_t[] ProductParams = new ProductParams_t[]
        {
            new ProductParams_t {
                zones = 128,
                partitions = 8,
                users = 128,
                pgms = 4,
                modelo = Modelo.CWR_128,
                model_string = "Lorrevio-CWR-128",
                BellsNumber = 5,
                WireZonesNumber = 0,
                KeypadsNumber = 9,
                GprsSupported = true,
                OnboardKeypad = true,
                WireKeypadsNumber = 0
            },
            new ProductParams_t {
                zones = 0,
                partitions = 0,
                users = 0,
                pgms = 0,
                modelo = Modelo.MODULO_IP_ALARME,
                model_string = "M\u00f3dulo IP Alarme",
            },
            new ProductParams_t {
                zones = 32,
                partitions = 2,
                users = 32,
                pgms = 1,
                modelo = Modelo.CWR_32,
                model_string = "Lorrevio-CWR-32",
                BellsNumber = 1,
                KeypadsNumber = 0,
                WireZonesNumber = 0,
                GprsSupported = false,
                OnboardKeypad = false,
                WireKeypadsNumber = 0
            },
            new ProductParams_t {
                zones = 0,
                partitions = 2,
                users = 0,
                pgms = 2,
                modelo = Modelo.MODULO_IP_CDB,
                model_string = "M\u00f3dulo IP CDB",
            },
            new ProductParams_t {
                zones = 128,
                partitions = 8,
                users = 128,
                pgms = 4,
                modelo = Modelo.CWR_HIBRIDA,
                model_string = "Lorrevio-CHR-128",
                BellsNumber = 5,
                WireZonesNumber = 8,
                KeypadsNumber = 8,
                WireKeypadsNumber = 4,
                GprsSupported = true,
                OnboardKeypad = false
            },
            new ProductParams_t {
                zones = 32,
                partitions = 2,
                users = 32,
                pgms = 1,
                modelo = Modelo.CWR_32i,
                model_string = "Lorrevio-CWR-32i",
                BellsNumber = 1,
                KeypadsNumber = 0,
                WireZonesNumber = 0,
                GprsSupported = true,
                OnboardKeypad = false,
                WireKeypadsNumber = 0
            },
            new ProductParams_t {
                zones = 0,
                partitions = 2,
                users = 0,
                pgms = 2,
                modelo = Modelo.MODULO_GPRS_CID,
                model_string = "M\u00f3dulo GPRS CID",
            },
            new ProductParams_t {
                zones = 128,
                partitions = 8,
                users = 128,
                pgms = 4,
                modelo = Modelo.CWR_128i,
                model_string = "Lorrevio-CWR-128i",
                BellsNumber = 5,
                KeypadsNumber = 9,
                WireZonesNumber = 0,
                GprsSupported = true,
                OnboardKeypad = false,
                WireKeypadsNumber = 0
            },
        };

        /// <summary>
        /// Indexed by idModIpCentral; index 1 holds an empty label.
        /// </summary>
        public static string[] CentralModuloIp =
        {
        "Contact ID",
        "", // 1
        "DRALELIN",
        "Paradox MG/SP",
        "Paradox EVO",
        };

        /// <summary>
        /// Exact, case-sensitive match. The struct is returned as a copy, so changing it does not
        /// alter the table.
        /// </summary>
        public static ProductParams_t? GetByModelName(string name)
        {
            for (int i = 0; i < ProductParams.Length; i++)
            {
                if (ProductParams[i].model_string == name)
                {
                    return ProductParams[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Matches the modelo field, not the array position; unknown ids give null.
        /// </summary>
        public static ProductParams_t? GetByProductId(int productId)
        {
            for (int i = 0; i < ProductParams.Length; i++)
            {
                if ((int)ProductParams[i].modelo == productId)
                {
                    return ProductParams[i];
                }
            }
            return null;
        }

        public static int GetProductIdByModel(string modelo)
        {
            for (int i = 0; i < ProductParams.Length; ++i)
            {
                // The first substring hit wins, so "CWR-32" returns 2 before reaching
                // "Lorrevio-CWR-32i" at 5, and "CWR-128" returns 0 rather than 7. An empty string
                // returns 0.
                if (ProductParams[i].model_string.Contains(modelo))
                {
                    return i;
                }
            }
            return -1;
        }

        public static string GetModelModuloIp(int idModIpcentral)
        {
            // The -1 default of idModIpCentral gives "", and 2 gives " (DRALELIN)". The bound 4 is
            // the last index of CentralModuloIp.
            if (idModIpcentral < 0 || idModIpcentral > 4)
                return "";

            return " (" + CentralModuloIp[idModIpcentral] + ")";
        }
    }
}

/*
 * Derives a numeric identifier from a NIR, given names and a birth date. The names are folded to
 * unaccented uppercase letters and cut or padded to 10 characters. They are then joined with a
 * six-digit yymmdd date and the first 13 NIR characters, and the result is hashed with SHA-256.
 * The first 64 bits of the hash become a decimal number followed by a two-digit modulo-97 key.
 * SHA256_Encrypt is used only by CalculINSC, and nothing is stored between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace calvivio.dmp.vitale
{
    public class Insc
    {
        //-----------------------------------------------------------------------
        //                           SHA256 CRYPTAGE 
        //-----------------------------------------------------------------------
        private static string SHA256_Encrypt(string Txt)
        {
            // Hashes the UTF-8 bytes of the text and returns the 32-byte digest as 64 lowercase
            // hexadecimal characters, two per byte via "x2".
            SHA256 Sha256 = SHA256.Create();
            byte[] Data = Encoding.UTF8.GetBytes(Txt); // Convertit la chaîne en tableau binaire
            byte[] Result = Sha256.ComputeHash(Data);   // Calcule l'empreinte

            // Conversion de l'empreinte en chaîne
            StringBuilder Str = new StringBuilder();
            for (int i = 0; i < Result.Length; i++)
            {
                Str.Append(Result[i].ToString("x2"));
            }
            return Str.ToString();
        }

        /// <summary>
        /// sNIR must hold at least 13 characters once spaces are removed. sNaissance must be either
        /// six characters or at least eight; shorter inputs make Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string CalculINSC(string sNIR, string sPrenoms, string sNaissance)
        {
            string nir = "";
            string nom = sPrenoms;
            string identity;
            string sSpecialConv = "";

            ulong idint;
            int cleins;

            // Conversion of special characters to english letter
            foreach (char c in nom)
            {
                // Accented Latin letters map to their base letter in either case. æ and Æ give a
                // single A, œ and Œ give OE, and ß gives B; every other character is copied
                // unchanged.
                switch (c)
                {
                    //A
                    case 'À':
                    case 'Á':
                    case 'Â':
                    case 'Ã':
                    case 'Ä':
                    case 'Å':
                    case 'Æ':
                    case 'à':
                    case 'á':
                    case 'â':
                    case 'ã':
                    case 'ä':
                    case 'å':
                    case 'æ':
                        {
                            sSpecialConv = sSpecialConv + "A";
                            break;
                        }

                    //E
                    case 'È':
                    case 'É':
                    case 'Ê':
                    case 'Ë':
                    case 'è':
                    case 'é':
                    case 'ê':
                    case 'ë':
                        {
                            sSpecialConv = sSpecialConv + "E";
                            break;
                        }

                    //D
                    case 'Ð':
                    case 'ð':
                        {
                            sSpecialConv = sSpecialConv + "D";
                            break;
                        }

                    //O
                    case 'Ò':
                    case 'Ó':
                    case 'Ô':
                    case 'Õ':
                    case 'Ö':
                    case 'Ø':
                    case 'ò':
                    case 'ó':
                    case 'ô':
                    case 'õ':
                    case 'ö':
                    case 'ø':
                        {
                            sSpecialConv = sSpecialConv + "O";
                            break;
                        }

                    //Y
                    case 'Ý':
                    case 'ý':
                    case 'ÿ':
                    case 'Ÿ':
                        {
                            sSpecialConv = sSpecialConv + "Y";
                            break;
                        }

                    //C
                    case 'Ç':
                    case 'ç':
                        {
                            sSpecialConv = sSpecialConv + "C";
                            break;
                        }

                    //I
                    case 'Ì':
                    case 'Í':
                    case 'Î':
                    case 'Ï':
                    case 'ì':
                    case 'í':
                    case 'î':
                    case 'ï':
                        {
                            sSpecialConv = sSpecialConv + "I";
                            break;
                        }

                    //N
                    case 'Ñ':
                    case 'ñ':
                        {
                            sSpecialConv = sSpecialConv + "N";
                            break;
                        }

                    //U
                    case 'Ù':
                    case 'Ú':
                    case 'Û':
                    case 'Ü':
                    case 'ù':
                    case 'ú':
                    case 'û':
                    case 'ü':
                        {
                            sSpecialConv = sSpecialConv + "U";
                            break;
                        }

                    //ß
                    case 'ß':
                        {
                            sSpecialConv = sSpecialConv + "B";
                            break;
                        }

                    //S
                    case 'š':
                    case 'Š':
                        {
                            sSpecialConv = sSpecialConv + "S";
                            break;
                        }

                    //OE
                    case 'œ':
                    case 'Œ':
                        {
                            sSpecialConv = sSpecialConv + "OE";
                            break;
                        }

                    //Ţ
                    case 'ţ':
                    case 'Ţ':
                        {
                            sSpecialConv = sSpecialConv + "T";
                            break;
                        }

                    default:
                        {
                            sSpecialConv = sSpecialConv + c.ToString();
                            break;
                        }
                }
            }
            // Uppercasing after the mapping also turns the plain lowercase letters copied by the
            // default branch into A-Z.
            nom = sSpecialConv.ToUpper();


            sSpecialConv = "";
            // Only code points 65 to 91 are kept, which covers A-Z. Everything else, including
            // digits, hyphens and apostrophes, becomes a space that is removed below.
            foreach (char c in nom)
            {
                // ASCII table uppercase character converter
                if (Convert.ToInt32(c) < 65 || Convert.ToInt32(c) > 91)
                {
                    sSpecialConv = sSpecialConv + " ";
                }
                else
                {
                    sSpecialConv = sSpecialConv + c;
                }
            }
            // With spaces removed, "AB-CD" becomes "ABCD". It is then padded with trailing spaces
            // and cut to exactly 10 characters, giving "ABCD" plus six spaces, and longer names
            // lose everything past the tenth letter.
            nom = sSpecialConv;

            // Replace Blanck Space
            nom = nom.Replace(" ", "");

            // Paddright with space up to 10 caracters
            nom = nom.PadRight(10);

            // Cut Character (0 to 10)
            nom = nom.Substring(0, 10);

            // Transform NIR
            nir = sNIR.Replace(" ", "");
            // Spaces are stripped before taking the first 13 characters, so a NIR written with
            // separators gives the same result. Characters past the 13th are dropped.
            nir = nir.Substring(0, 13);

            // Identity = prenoms + aammjj + nir
            if (sNaissance.Length == 6)
            {
                // The date enters as yymmdd. Six-character input is used as is, while longer input
                // is read as ddmmyyyy and reordered, with positions 6-7, 2-3 and 0-1 supplying
                // year, month and day.
                identity = nom + sNaissance + nir;
            }
            else
            {
                // Format complet
                identity = nom + sNaissance.Substring(6, 2) + sNaissance.Substring(2, 2) + sNaissance.Substring(0, 2) + nir;
            }
            // Calcul the INSC
            // Première étape : Conversion de la chaine alphanumérique en une valeur numérique

            idint = ulong.Parse(SHA256_Encrypt(identity).Substring(0, 16), System.Globalization.NumberStyles.HexNumber);


            // The key is 97 minus the remainder, so it ranges from 1 to 97 and is 97 when idint is
            // a multiple of 97. For example, idint 1234 leaves remainder 70, giving key 27.
            cleins = Convert.ToInt16(97 - (idint % 97));

            // The key is zero-padded to two digits and the whole string is zero-padded on the left
            // to 22 characters, which 20 digits plus a two-digit key always fit. For example,
            // idint 1234 with key 27 gives "0000000000000000123427".
            return (idint.ToString() + cleins.ToString().PadLeft(2).Replace(" ", "0")).PadLeft(22).Replace(" ", "0");
        }
    }
}

/*
 * Wraps a native Vitale card-reader library, calling either a 32-bit or a 64-bit build of the same
 * exports depending on Environment.Is64BitProcess. Each public method maps onto one native entry
 * point. The class keeps no session flag, so any call order the native side needs is left to the
 * caller. A card read copies the native output into an unmanaged buffer and loads it as XML. The
 * result fills either the beneficiary array or the serial number, which the read-only properties
 * then expose. Native return codes go back to the caller unchanged, while the detailed error-code
 * out parameters are dropped.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Xml;

namespace calvivio.dmp.vitale
{
    public class ApiLec
    {
        /// <summary>
        /// One insured person from the card. LectureCarte copies each field from a
        /// T_AsnBeneficiaire element, except DateNaissanceCorrigée, which it computes.
        /// </summary>
        public struct SBeneFiciaire
        {
            public string NIRCertifie;
            public string DateCertification;
            public string NIR;
            public string NomUsuel;
            public string NomPatronymique;
            public string PrenomUsuel;
            public string DateNaissance;
            /// <summary>
            /// Day, month and four-digit year as ddmmyyyy. The month is clamped to 12 and the day
            /// to the length of that month.
            /// </summary>
            public string DateNaissanceCorrigée;
            /// <summary>
            /// Parsed from rangDeNaissance with int.Parse, so a non-numeric value makes
            /// LectureCarte throw FormatException.
            /// </summary>
            public int RandNaissance;
            public string CodeRegime;
            public string CodeCaisse;
            public string CentreGestion;
            /// <summary>
            /// Taken from the first numSerie element of the whole document, so every beneficiary
            /// from one read gets the same value, left-padded with zeros to 12 characters.
            /// </summary>
            public string NumSerie;
        };

        /// <summary>
        /// Per-reader record that Lec_ListeLecteurs fills. Field order and types define the layout
        /// the native side writes into, so reordering or retyping fields changes what is marshaled.
        /// </summary>
        public struct SInfosLecteur
        {
            /// <summary>
            /// Marshaled inline as exactly 256 elements rather than as a pointer to a string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] nom_ressource;
            public byte mode_acces;
            public byte indiceRM;
            public byte isInit;
            public UInt16 num_lect;
            public UInt16 num_coupleur;
            public UInt16 type_carte;
        };

        //-----------------------------------------------------------------------
        //                             CONSTANTES 
        //-----------------------------------------------------------------------
        #region
        const UInt16 FLIP_FLOP                  = 1;
        const UInt16 CPS_EN_LIGNE               = 2;

        /// <summary>
        /// Coupler number that CartePresente passes to Hn_TestPresence.
        /// </summary>
        const UInt16 COUPLEUR_VITALE            = 1;

        /// <summary>
        /// Card status values from Hn_TestPresence. CartePresente treats both ETAT_CPRESENTE and
        /// ETAT_CSOUSTENSION as a card being there.
        /// </summary>
        const   byte ETAT_CABSENTE              = 0;
        const   byte ETAT_CPRESENTE             = 1;
        const   byte ETAT_CSOUSTENSION          = 2;

        /// <summary>
        /// Error code values of the native library, for reading the codes the public methods return
        /// unchanged.
        /// </summary>
        const   UInt16 ERR_INCONNUE             = 10;
        const   UInt16 ERR_CARTE_ABSENTE        = 11;
        const   UInt16 ERR_CARTE                = 12;
        const   UInt16 ERR_LECTEUR              = 13;
        const   UInt16 ERR_CARTE_INCONNUE       = 15;
        const   UInt16 ERR_CARTE_MUETTE         = 17;
        const   UInt16 ERR_LOGICIEL             = 18;
        const   UInt16 ERR_GALSS                = 20;
        const   UInt16 ERR_SESSION_OUVERTE      = 21;
        const   UInt16 ERR_EXCLUSIVITE          = 23;
        const   UInt16 ERR_TIMEOUT              = 25;
        const   UInt16 ERR_SESSION_INCONNUE     = 26;
        const   UInt16 ERR_CPS_RETIREE          = 30;
        const   UInt16 ERR_VALIDITE_CPS         = 36;
        const   UInt16 ERR_CARTE_INCORRECTE     = 37;
        const   UInt16 ERR_CARTE_INVALIDE       = 38;
        const   UInt16 ERR_CARTE_BLOQUEE        = 39;
        const   UInt16 ERR_CARTE_SATUREE        = 40;
        const   UInt16 ERR_PINCODE_INACTIF      = 41;
        const   UInt16 ERR_CARTE_TEST           = 42;
        const   UInt16 ERR_VERSION_APICPS       = 46;
        const   UInt16 ERR_APICPS               = 50;
        const   UInt16 ERR_APICPS_NON_CHARGEE   = 51;
        const   UInt16 ERR_PARAM_NULL           = 52;
        const   UInt16 ERR_PARAM_ADRESSE        = 53;
        const   UInt16 ERR_PARAM_VALEUR         = 54;
        const   UInt16 ERR_PARAM_TAILLE         = 55;

        const   UInt16 ERR_INIT_FICHIER         = 32;
        const   UInt16 ERR_INIT_MODE            = 33;
        const   UInt16 ERR_INIT_TIMER           = 34;
        const   UInt16 ERR_INIT_RESSOURCE_VIT   = 31;
        const   UInt16 ERR_INIT_RESSOURCE_CPS   = 35;
        const   UInt16 ERR_INIT_TABLE           = 47;
        const   UInt16 ERR_VERSION_TABLE        = 45;
        const   UInt16 ERR_STRUCTURE_TABLE      = 44;
        const   UInt16 ERR_INIT_CSV             = 43;
        const   UInt16 ERR_STRUCTURE_CSV        = 48;
        const   UInt16 ERR_INIT_HAB             = 56;
        const   UInt16 ERR_VERSION_HAB          = 57;
        const   UInt16 ERR_STRUCTURE_HAB        = 58;
        const   UInt16 ERR_INIT_SEDICA          = 59;
        const   UInt16 ERR_TIMER_CTRL           = 60;
        const   UInt16 ERR_TIMER_INAC           = 61;
        const   UInt16 ERR_DETECT_AUTO          = 70;

        /// <summary>
        /// Return code from Hn_LectureVitale that both read methods accept as a successful read,
        /// alongside zero.
        /// </summary>
        const   UInt16 WAR_DONNEES_ADM          = 104;
        #endregion

        //-----------------------------------------------------------------------
        //                               MEMBRES 
        //-----------------------------------------------------------------------
        string           m_DonneesVitale;
        /// <summary>
        /// Set only by LectureNumSerie. LectureCarte stores the serial inside each beneficiary
        /// instead, so this keeps its previous value (initially null) after LectureCarte.
        /// </summary>
        string           m_numSerie;

        /// <summary>
        /// Replaced by each successful LectureCarte. It is null until then and is left unchanged
        /// when the read returns an error.
        /// </summary>
        SBeneFiciaire[]  m_Beneficiaires;
        /// <summary>
        /// Allocated by ListeLecteur to the count the native side reported.
        /// </summary>
        SInfosLecteur[]  m_InfosLecteur;


        //-----------------------------------------------------------------------
        //                        PROPRIETES PUBLIQUES 
        //-----------------------------------------------------------------------
        #region
        public string NumSerie {
             get { return m_numSerie; }
        }

        /// <summary>
        /// Returns the internal array itself, so element changes made by a caller are seen by this
        /// instance too.
        /// </summary>
        public SBeneFiciaire[] Beneficiaires {
             get { return m_Beneficiaires; }
        }

        public SInfosLecteur[] InfosLecteur {
             get { return m_InfosLecteur; }
        }
        #endregion

        //-----------------------------------------------------------------------
        //                    DECLARATION DES FONCTIONS DE L'API 
        //-----------------------------------------------------------------------
        #region
        [DllImport(@"vitale\api_lec.dll", EntryPoint = "Hn_Init")]
        static extern UInt16 Hn_Init(char[] pcChemin, out UInt16 pusMode, out UInt16 pusCodeErreur);

        [DllImport(@"vitale\api_lec.dll", EntryPoint = "Hn_Finir")]
        static extern UInt16 Hn_Finir(out UInt16 pusCodeErreur);

        [DllImport(@"vitale\api_lec.dll", EntryPoint = "Hn_TestPresence")]
        static extern UInt16 Hn_TestPresence(UInt16 usCoupleur, out byte pucStatut, out UInt16 pusCodeErreur);

        /// <summary>
        /// pcDataOut is an unmanaged buffer that the caller allocates and frees. Both read methods
        /// read it back as a null-terminated ANSI string.
        /// </summary>
        [DllImport(@"vitale\api_lec.dll", EntryPoint = "Hn_LectureVitale")]
        static extern UInt16 Hn_LectureVitale(UInt16 sTempsAttente, IntPtr pcDataOut, out UInt32 puiLgDataOut, out UInt16 psEtatCarte, out UInt16 pusCodeErreur);

        /// <summary>
        /// ListeLecteur calls this first with a null array to obtain the count through
        /// pusNbLecteurs, then again with an array of that size.
        /// </summary>
        [DllImport(@"vitale\api_lec.dll", EntryPoint = "Lec_ListeLecteurs")]
        static extern UInt16 Lec_ListeLecteurs(char[] pcChemin, [In, Out] SInfosLecteur[] pListeLecteurs, out UInt16 pusNbLecteurs, out UInt16 pusCodeErreur);

        //-----------------------------------------------------------------------
        //                    DECLARATION DES FONCTIONS DE L'API 64-BIT    
        //-----------------------------------------------------------------------

        [DllImport(@"vitale\api_lec64.dll", EntryPoint = "Hn_Init")]
        static extern UInt16 Hn_Init_64(char[] pcChemin, out UInt16 pusMode, out UInt16 pusCodeErreur);

        /// <summary>
        /// The 64-bit entry points mirror the 32-bit ones. Because P/Invoke binds on first call,
        /// only the DLL matching the process bitness gets loaded.
        /// </summary>
        [DllImport(@"vitale\api_lec64.dll", EntryPoint = "Hn_Finir")]
        static extern UInt16 Hn_Finir_64(out UInt16 pusCodeErreur);

        [DllImport(@"vitale\api_lec64.dll", EntryPoint = "Hn_TestPresence")]
        static extern UInt16 Hn_TestPresence_64(UInt16 usCoupleur, out byte pucStatut, out UInt16 pusCodeErreur);

        [DllImport(@"vitale\api_lec64.dll", EntryPoint = "Hn_LectureVitale")]
        static extern UInt16 Hn_LectureVitale_64(UInt16 sTempsAttente, IntPtr pcDataOut, out UInt32 puiLgDataOut, out UInt16 psEtatCarte, out UInt16 pusCodeErreur);

        [DllImport(@"vitale\api_lec64.dll", EntryPoint = "Lec_ListeLecteurs")]
        static extern UInt16 Lec_ListeLecteurs_64(char[] pcChemin, [In, Out] SInfosLecteur[] pListeLecteurs, out UInt16 pusNbLecteurs, out UInt16 pusCodeErreur);
        #endregion

        //-----------------------------------------------------------------------
        //                              FONTIONS
        //-----------------------------------------------------------------------
        public UInt16 ListeLecteur()
        {
            // Two-pass enumeration: the first call gets the count, the second fills the array.
            UInt16 usNbLecteurs = 0;
            UInt16 usCodeErreur = 0;
            UInt16 err = 0;

            //en fonction du process définir le bon chemin 
            string executableLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Vitale\\";

            // The folder passed to the native side is the executing assembly's directory plus a
            // Vitale subfolder with a trailing backslash.
            if (false == Environment.Is64BitProcess) { 
                Lec_ListeLecteurs(executableLocation.ToCharArray(), null, out usNbLecteurs, out usCodeErreur);

                // A count of zero gives an empty array that is still passed to the second call.
                // m_InfosLecteur is replaced whatever the first call returned.
                m_InfosLecteur = new SInfosLecteur[usNbLecteurs];
                err = Lec_ListeLecteurs(executableLocation.ToCharArray(), m_InfosLecteur, out usNbLecteurs, out usCodeErreur);
            }
            else {
                Lec_ListeLecteurs_64(executableLocation.ToCharArray(), null, out usNbLecteurs, out usCodeErreur);
                m_InfosLecteur = new SInfosLecteur[usNbLecteurs];
                err = Lec_ListeLecteurs_64(executableLocation.ToCharArray(), m_InfosLecteur, out usNbLecteurs, out usCodeErreur);
            }
            // Only the second call's return code reaches the caller. The first call's code and
            // both detailed error codes are discarded.
            return err;
        }

        public UInt16 Init()
        {
            // The access mode and detailed error code come back from the native call but are
            // dropped. Only the return code is passed on.
            UInt16 usModeAcces;

            UInt16 usCodeErreur;
            UInt16 err = 0;
            
            //en fonction du process définir le bon chemin 
            string executableLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Vitale\\";

            // Passes the same Vitale folder that ListeLecteur builds.
            if (false == Environment.Is64BitProcess) { 
                err = Hn_Init(executableLocation.ToCharArray(), out usModeAcces, out usCodeErreur);
            }
            else {
                    err = Hn_Init_64(executableLocation.ToCharArray(), out usModeAcces, out usCodeErreur);
            }
            return err;
        }

        public UInt16 Finir()
        {
            UInt16 usCodeErreur;

            // Returns the native code directly and drops the detailed error code.
            if (false == Environment.Is64BitProcess) { 
                return Hn_Finir(out usCodeErreur);
            }
            else {
                return Hn_Finir_64(out usCodeErreur);
            }
        }

        public bool CartePresente()
        {
            byte ucStatutCourant;

            UInt16 usCodeErreur;
            UInt16 err;

            if (false == Environment.Is64BitProcess) { 
                err = Hn_TestPresence(COUPLEUR_VITALE, out ucStatutCourant, out usCodeErreur);
            }
            else {
                err = Hn_TestPresence_64(COUPLEUR_VITALE, out ucStatutCourant, out usCodeErreur);
            }

            // Any native failure is reported as no card, so this method cannot tell a missing card
            // apart from a reader error.
            if (err != 0) {
                return false;
            }

            // Status values other than 1 and 2, including ETAT_CABSENTE (0), give false.
            return (ucStatutCourant == ETAT_CPRESENTE || ucStatutCourant == ETAT_CSOUSTENSION);
         }

        public UInt16 LectureCarte(out bool bCarteTestOuDemo)
        {
            UInt16 usCodeErreur;

            UInt32 uiLgDataOut;
            // 200 * 1024 = 204,800 bytes of unmanaged memory. It is allocated before the native
            // call and freed either right after a successful read or at the end of the method.
            UInt32 uiLgBuf = 200 * 1024;

            IntPtr pPtrBufIn = Marshal.AllocHGlobal((int) uiLgBuf);
            bCarteTestOuDemo = false;

            UInt16 usEtat;
            UInt16 err;

            if (false == Environment.Is64BitProcess) { 
                err = Hn_LectureVitale(30, pPtrBufIn, out uiLgDataOut, out usEtat, out usCodeErreur);
            }
            else {
                err = Hn_LectureVitale_64(30, pPtrBufIn, out uiLgDataOut, out usEtat, out usCodeErreur);
            }

            // Zero and WAR_DONNEES_ADM (104) both count as success. Any other code skips parsing
            // and leaves m_Beneficiaires and m_DonneesVitale unchanged.
            if (err == 0 || err == WAR_DONNEES_ADM) {
                // The flag is true only when the card state equals 0x1000 or 0x2000, and stays
                // false on any error return.
                bCarteTestOuDemo = (usEtat == 0x1000 || usEtat == 0x2000);

                // The buffer is read as ANSI text up to the first null byte. It is then freed at
                // once and the pointer zeroed, so the cleanup at the end of the method skips it.
                m_DonneesVitale = Marshal.PtrToStringAnsi(pPtrBufIn);
                Marshal.FreeHGlobal(pPtrBufIn);
                pPtrBufIn = IntPtr.Zero;

                XmlDocument xmlVitale = new XmlDocument();
                // LoadXml throws XmlException on malformed text. The buffer has already been freed
                // by then.
                xmlVitale.LoadXml(m_DonneesVitale);

                // The array size is the number of elements named exactly nir (nirCertifie is not
                // counted). Each entry, however, reads from the i-th T_AsnBeneficiaire element, so
                // the two counts must match.
                m_Beneficiaires = new SBeneFiciaire[xmlVitale.GetElementsByTagName("nir").Count];
                for (int i = 0; i < m_Beneficiaires.Length; i++) {
                    // nirCertifie and dateCertification are optional and become null when absent,
                    // because indexing an empty XmlNodeList yields null rather than throwing.
                    m_Beneficiaires[i].NIRCertifie = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/nirCertifie")[0] != null ? xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/nirCertifie")[0].InnerText.Trim() : null;
                    m_Beneficiaires[i].DateCertification    = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/dateCertification")[0] != null ? xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/dateCertification")[0].InnerText.Trim() : null;

                    // These paths are required. When one is missing, the [0] lookup gives null and
                    // reading InnerText throws NullReferenceException.
                    m_Beneficiaires[i].NIR                  = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/nir")[0].InnerText.Trim();
                    m_Beneficiaires[i].NomUsuel             = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/nomUsuel")[0].InnerText.Trim();
                    // A missing nomPatronymique becomes an empty string rather than null.
                    m_Beneficiaires[i].NomPatronymique      = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/nomPatronymique")[0] != null ? xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/nomPatronymique")[0].InnerText.Trim() : "";
                    m_Beneficiaires[i].PrenomUsuel          = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/prenomUsuel")[0].InnerText.Trim();
                    m_Beneficiaires[i].DateNaissance        = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/naissance")[0].InnerText.Trim();
                    m_Beneficiaires[i].RandNaissance        = int.Parse(xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("ident/rangDeNaissance")[0].InnerText.Trim());
                    
                    m_Beneficiaires[i].CodeRegime           = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("amo/codeRegime")[0].InnerText.Trim();
                    m_Beneficiaires[i].CodeCaisse           = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("amo/caisse")[0].InnerText.Trim();
                    m_Beneficiaires[i].CentreGestion        = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("amo/centreGestion")[0].InnerText.Trim();

                    // For example, a numSerie of "12345" becomes "000000012345". With no numSerie
                    // element, the value is an empty string.
                    m_Beneficiaires[i].NumSerie = xmlVitale.GetElementsByTagName("numSerie")[0] != null ? xmlVitale.GetElementsByTagName("numSerie")[0].InnerText.Trim().PadLeft(12, '0') : "";

                    // A six-character birth date is taken as yymmdd and expanded to ddmmyyyy with
                    // a century choice. Other lengths are copied as they are and must already be
                    // ddmmyyyy for the checks below.
                    if (m_Beneficiaires[i].DateNaissance.Length == 6) { 
                        // qualBenef is read only here, so its absence throws only for
                        // six-character dates.
                        string qualBenef = xmlVitale.GetElementsByTagName("T_AsnBeneficiaire")[i].SelectNodes("amo/qualBenef")[0].InnerText.Trim();

                        DateTime dateCorrigée;


                        // A month field above 12 cannot form a date, so January is used for the
                        // century test only. The original month digits stay in the output and are
                        // clamped later.
                        if (int.Parse(m_Beneficiaires[i].DateNaissance.Substring(2, 2)) <= 12) {
                            // Every candidate date starts on the first of the month in the 1900s,
                            // built from the two-digit year.
                            dateCorrigée = DateTime.Parse("01/" + m_Beneficiaires[i].DateNaissance.Substring(2, 2) + "/19" + m_Beneficiaires[i].DateNaissance.Substring(0, 2));
                        }
                        else {
                            dateCorrigée = DateTime.Parse("01/01/19" + m_Beneficiaires[i].DateNaissance.Substring(0, 2));
                        }

                        // Age in whole years is total days divided by 365. The date moves forward
                        // 100 years when that age is at least 116 and qualBenef is "0", or at
                        // least 100 and qualBenef is "6"; otherwise the 1900s year stays.
                        TimeSpan age = DateTime.Now.Subtract(dateCorrigée);
                        int years = age.Days / 365;
                        if ((years - 100 >= 16 && qualBenef == "0") || (years >= 100 && qualBenef == "6")) {
                            dateCorrigée = dateCorrigée.AddYears(100);
                        }

                        // The output keeps the card's own day and month digits and takes only the
                        // four-digit year from the computed date. For example, "yy0315" gives
                        // "1503" followed by the chosen year.
                        m_Beneficiaires[i].DateNaissanceCorrigée = m_Beneficiaires[i].DateNaissance.Substring(4, 2) + m_Beneficiaires[i].DateNaissance.Substring(2, 2) + dateCorrigée.ToString("yyyy");
                    }
                    else {
                        m_Beneficiaires[i].DateNaissanceCorrigée = m_Beneficiaires[i].DateNaissance;
                    }


                    // A month above 12 is replaced by 12, so "dd14yyyy" becomes "dd12yyyy".
                    if (int.Parse(m_Beneficiaires[i].DateNaissanceCorrigée.Substring(2, 2)) > 12) {
                        m_Beneficiaires[i].DateNaissanceCorrigée = m_Beneficiaires[i].DateNaissanceCorrigée.Substring(0, 2) + "12" + m_Beneficiaires[i].DateNaissanceCorrigée.Substring(4, 4);
                    }
                    // A day beyond the month's length is clamped to it, so day 31 in month 02
                    // becomes 28 or 29 depending on the year. A month of 00 makes DaysInMonth
                    // throw ArgumentOutOfRangeException.
                    if (int.Parse(m_Beneficiaires[i].DateNaissanceCorrigée.Substring(0, 2)) > DateTime.DaysInMonth(int.Parse(m_Beneficiaires[i].DateNaissanceCorrigée.Substring(4, 4)), int.Parse(m_Beneficiaires[i].DateNaissanceCorrigée.Substring(2, 2)))) {
                        m_Beneficiaires[i].DateNaissanceCorrigée = DateTime.DaysInMonth(int.Parse(m_Beneficiaires[i].DateNaissanceCorrigée.Substring(4, 4)), int.Parse(m_Beneficiaires[i].DateNaissanceCorrigée.Substring(2, 2))).ToString() + m_Beneficiaires[i].DateNaissanceCorrigée.Substring(2, 6);
                    }
                }



                
            }
            // Reached with the buffer still allocated on error returns. After a successful parse,
            // the pointer is already zero.
            if (pPtrBufIn != IntPtr.Zero) {
                Marshal.FreeHGlobal(pPtrBufIn);
            }
            // The native code is returned unchanged, including 104 for a read accepted with
            // WAR_DONNEES_ADM.
            return err;
        }

        public UInt16 LectureNumSerie(out bool bCarteTestOuDemo)
        {
            // Performs the same native read as LectureCarte but keeps only the raw XML and the
            // card serial number, leaving m_Beneficiaires untouched.
            UInt16 usCodeErreur;

            UInt32 uiLgDataOut;
            UInt32 uiLgBuf = 200 * 1024;

            IntPtr pPtrBufIn = Marshal.AllocHGlobal((int) uiLgBuf);
            bCarteTestOuDemo = false;

            UInt16 usEtat;
            UInt16 err;

            if (false == Environment.Is64BitProcess) { 
                err = Hn_LectureVitale(30, pPtrBufIn, out uiLgDataOut, out usEtat, out usCodeErreur);
            }
            else {
                err = Hn_LectureVitale_64(30, pPtrBufIn, out uiLgDataOut, out usEtat, out usCodeErreur);
            }

            if (err == 0 || err == WAR_DONNEES_ADM) {
                bCarteTestOuDemo = (usEtat == 0x1000 || usEtat == 0x2000);

                // Unlike LectureCarte, the buffer stays allocated until the single FreeHGlobal
                // after the if block.
                m_DonneesVitale = Marshal.PtrToStringAnsi(pPtrBufIn);

                XmlDocument xmlVitale = new XmlDocument();
                xmlVitale.LoadXml(m_DonneesVitale);

                // The first numSerie element anywhere in the document is trimmed and left-padded
                // with zeros to 12 characters. When there is none, the serial becomes an empty
                // string.
                m_numSerie = xmlVitale.GetElementsByTagName("numSerie")[0] != null ? xmlVitale.GetElementsByTagName("numSerie")[0].InnerText.Trim().PadLeft(12, '0') : "";
            }
            Marshal.FreeHGlobal(pPtrBufIn);
            return err;
        }
    }
}

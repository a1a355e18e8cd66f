/*
 * Exercises ApiLec end to end by steering the reader library through three process environment
 * variables: the reader list, the path of the card XML file and a card state value. xUnit builds a
 * fresh instance for each test, so the constructor resets the variables before every test and
 * Dispose closes the session after it. Tests under TACHES check each call's status and output, and
 * those under REGLES check how card fields and birth dates are filled in.
 */
using System;
using System.IO;
using Xunit;

namespace calvivio.dmp.vitale.tests
{
    // Le lecteur est la bibliothèque de remplacement de stubs/, réglée par l'environnement du process :
    // ces tests forment une seule collection et ne tournent jamais en même temps.
    [Collection("Lecteur")]
    public class ApiLecTests : IDisposable
    {
        ApiLec m_ApiLec = new ApiLec();

        /// <summary>
        /// Runs before every test, so a variable changed by one test (cleared card, state value,
        /// other card file) does not carry over into the next.
        /// </summary>
        public ApiLecTests()
        {
            Environment.SetEnvironmentVariable("VITALE_LECTEURS", "Lecteur 1;Lecteur 2");
            Environment.SetEnvironmentVariable("VITALE_CARTE", Carte("deux_beneficiaires.xml"));
            // Null removes the variable, so the default card state applies unless a test sets one.
            Environment.SetEnvironmentVariable("VITALE_ETAT_CARTE", null);
        }

        /// <summary>
        /// Called after each test even when Init was never called, as in the ListeLecteur test.
        /// </summary>
        public void Dispose()
        {
            m_ApiLec.Finir();
        }

        /// <summary>
        /// Card files are looked up in a cartes folder beside the test assembly, so they must be
        /// present in the build output.
        /// </summary>
        static string Carte(string sNom)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(ApiLecTests).Assembly.Location), "cartes", sNom);
        }

        //-----------------------------------------------------------------------
        //                                 TACHES
        //-----------------------------------------------------------------------
        [Fact]
        public void ListeLecteur_donne_les_lecteurs()
        {
            // ListeLecteur is called here without Init, and the test expects it to succeed.
            Assert.Equal(0, m_ApiLec.ListeLecteur());

            Assert.Equal(2, m_ApiLec.InfosLecteur.Length);
            // Index 1 is the second name in "Lecteur 1;Lecteur 2", and the expected num_lect and
            // num_coupleur of 1 match that zero-based position.
            Assert.Equal("Lecteur 2", new string(m_ApiLec.InfosLecteur[1].nom_ressource).TrimEnd('\0'));
            Assert.Equal(1, m_ApiLec.InfosLecteur[1].num_lect);
            Assert.Equal(1, m_ApiLec.InfosLecteur[1].num_coupleur);
        }

        [Fact]
        public void Init_puis_Finir_ouvrent_et_ferment_la_session()
        {
            Assert.Equal(0, m_ApiLec.Init());
            Assert.Equal(0, m_ApiLec.Finir());
            // A second Init after Finir must also succeed, so a closed session can be reopened;
            // Dispose closes it again.
            Assert.Equal(0, m_ApiLec.Init());
        }

        [Fact]
        public void CartePresente_dit_si_une_carte_est_dans_le_lecteur()
        {
            Assert.False(m_ApiLec.CartePresente());     // pas de session

            m_ApiLec.Init();
            Assert.True(m_ApiLec.CartePresente());

            // Clearing the variable after Init changes the answer, so card presence is expected to
            // be checked at each call rather than fixed at Init.
            Environment.SetEnvironmentVariable("VITALE_CARTE", null);
            Assert.False(m_ApiLec.CartePresente());
        }

        [Fact]
        public void LectureCarte_lit_les_beneficiaires()
        {
            bool bCarteTestOuDemo;
            m_ApiLec.Init();

            Assert.Equal(0, m_ApiLec.LectureCarte(out bCarteTestOuDemo));

            Assert.False(bCarteTestOuDemo);
            Assert.Equal(2, m_ApiLec.Beneficiaires.Length);
            // Corrected dates come out as DDMMYYYY, e.g. raw 850615 gives "15061985".
            Assert.Equal("15061985", m_ApiLec.Beneficiaires[0].DateNaissanceCorrigée);
            Assert.Equal("15032010", m_ApiLec.Beneficiaires[1].DateNaissanceCorrigée);     // enfant : 2010, pas 1910
        }

        [Fact]
        public void LectureNumSerie_lit_le_numero_de_serie_sur_12_chiffres()
        {
            bool bCarteTestOuDemo;
            m_ApiLec.Init();

            Assert.Equal(0, m_ApiLec.LectureNumSerie(out bCarteTestOuDemo));

            Assert.Equal("000012345678", m_ApiLec.NumSerie);
        }

        //-----------------------------------------------------------------------
        //                                 REGLES
        //-----------------------------------------------------------------------
        [Fact]
        public void LectureCarte_remplit_chaque_beneficiaire_avec_ou_sans_les_champs_facultatifs()
        {
            bool bCarteTestOuDemo;
            m_ApiLec.Init();
            m_ApiLec.LectureCarte(out bCarteTestOuDemo);

            ApiLec.SBeneFiciaire assure = m_ApiLec.Beneficiaires[0];
            // The NIR strings keep the space before the two-digit key.
            Assert.Equal("1850675123456 89", assure.NIRCertifie);
            Assert.Equal("20200115", assure.DateCertification);
            Assert.Equal("1850675123456 89", assure.NIR);
            Assert.Equal("DUPONT", assure.NomUsuel);
            Assert.Equal("MARTIN", assure.NomPatronymique);
            Assert.Equal("850615", assure.DateNaissance);
            Assert.Equal(1, assure.RandNaissance);
            Assert.Equal("01", assure.CodeRegime);
            Assert.Equal("751", assure.CodeCaisse);
            Assert.Equal("0001", assure.CentreGestion);
            Assert.Equal("000012345678", assure.NumSerie);

            ApiLec.SBeneFiciaire enfant = m_ApiLec.Beneficiaires[1];
            // Absent optional fields are not all alike: the certified NIR and its date stay null,
            // while a missing birth name is an empty string.
            Assert.Null(enfant.NIRCertifie);
            Assert.Null(enfant.DateCertification);
            Assert.Equal("", enfant.NomPatronymique);
            Assert.Equal("LEA", enfant.PrenomUsuel);
            Assert.Equal(2, enfant.RandNaissance);
        }

        [Fact]
        public void LectureCarte_corrige_les_dates_de_naissance()
        {
            bool bCarteTestOuDemo;
            // AAMM : le mois en cours, pour un nouveau-né
            File.WriteAllText(Carte("dates_du_mois.xml"), File.ReadAllText(Carte("dates.xml")).Replace("AAMM", DateTime.Now.ToString("yyMM")));
            Environment.SetEnvironmentVariable("VITALE_CARTE", Carte("dates_du_mois.xml"));
            m_ApiLec.Init();
            m_ApiLec.LectureCarte(out bCarteTestOuDemo);

            Assert.Equal("15121985", m_ApiLec.Beneficiaires[0].DateNaissanceCorrigée);     // 851415 : mois 14 ramené à 12
            Assert.Equal("28021985", m_ApiLec.Beneficiaires[1].DateNaissanceCorrigée);     // 850231 : jour ramené à la fin du mois
            Assert.Equal("15061985", m_ApiLec.Beneficiaires[2].DateNaissanceCorrigée);     // JJMMAAAA gardée
            Assert.Equal("12032005", m_ApiLec.Beneficiaires[3].DateNaissanceCorrigée);     // assuré né en 2005, pas en 1905
            // The expected value is also built from the clock, so it matches the file written
            // above.
            Assert.Equal("01" + DateTime.Now.ToString("MMyyyy"), m_ApiLec.Beneficiaires[4].DateNaissanceCorrigée);     // enfant né ce mois-ci
        }

        [Fact]
        public void LectureCarte_reconnait_une_carte_de_test()
        {
            bool bCarteTestOuDemo;
            // Only this state value separates this test from the plain reading test, where the
            // flag is false.
            Environment.SetEnvironmentVariable("VITALE_ETAT_CARTE", "4096");
            m_ApiLec.Init();

            m_ApiLec.LectureCarte(out bCarteTestOuDemo);

            Assert.True(bCarteTestOuDemo);
        }

        [Fact]
        public void LectureCarte_sans_carte_donne_11_et_aucun_beneficiaire()
        {
            bool bCarteTestOuDemo;
            Environment.SetEnvironmentVariable("VITALE_CARTE", null);
            m_ApiLec.Init();

            Assert.Equal(11, m_ApiLec.LectureCarte(out bCarteTestOuDemo));

            // After a failed read Beneficiaires stays null rather than being an empty array, so
            // the status has to be checked before iterating.
            Assert.Null(m_ApiLec.Beneficiaires);
        }
    }
}

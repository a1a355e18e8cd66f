using Xunit;

namespace calvivio.dmp.vitale.tests
{
    // Valeurs attendues calculées à part : SHA-256 de prénoms (10 lettres) + AAMMJJ + NIR (13 chiffres),
    // 16 premiers chiffres hexadécimaux en entier n, clé 97 - n mod 97, le tout sur 22 chiffres.
    public class InscTests
    {
        const string NIR     = "2850675123456";
        /// <summary>
        /// Per the format above, n is 11189768725238959840, padded to 20 digits, and 70 is the
        /// two-digit key.
        /// </summary>
        const string INSC    = "1118976872523895984070";   // MARIE     8506152850675123456

        [Fact]
        public void CalculINSC_donne_l_INSC_du_beneficiaire()
        {
            // Prénoms are upper-cased before hashing, so "Marie" hashes as MARIE.
            Assert.Equal(INSC, Insc.CalculINSC(NIR, "Marie", "850615"));
        }

        [Theory]
        [InlineData("Noémie",    "0982755330078987385147")]  // NOEMIE
        [InlineData("Cœlia",     "0038106800557595485452")]  // COELIA
        [InlineData("Weiß",      "0844496188595670902942")]  // WEIB
        [InlineData("Françoise", "0042710457085359778038")]  // FRANCOISE
        [InlineData("Constanţa", "1188944359371809881668")]  // CONSTANTA
        public void Lettres_accentuees_et_speciales_ramenees_a_l_alphabet(string sPrenoms, string sInsc)
        {
            Assert.Equal(sInsc, Insc.CalculINSC(NIR, sPrenoms, "850615"));
        }

        [Theory]
        [InlineData("Jean-Pierre",  "0886782949002131743203")]  // JEANPIERRE
        [InlineData("Marie Anne",   "0600040288055263627364")]  // MARIEANNE complété à 10
        [InlineData("Maximilienne", "0930739659602930473164")]  // MAXIMILIEN coupé à 10
        public void Signes_retires_et_prenoms_ramenes_a_10_lettres(string sPrenoms, string sInsc)
        {
            Assert.Equal(sInsc, Insc.CalculINSC(NIR, sPrenoms, "850615"));
        }

        [Theory]
        [InlineData("2850675123456", "15061985")]           // date JJMMAAAA
        [InlineData("2 85 06 75 123 456 78", "850615")]     // NIR avec espaces et clé
        public void Formes_de_date_et_de_NIR_donnant_le_meme_INSC(string sNIR, string sNaissance)
        {
            Assert.Equal(INSC, Insc.CalculINSC(sNIR, "Marie", sNaissance));
        }
    }
}

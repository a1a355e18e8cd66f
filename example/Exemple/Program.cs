/*
 * Runs one full reading session against the card reader library and prints what it finds: readers,
 * card presence, each beneficiary with a computed INSC, then the card serial number. Each call's
 * UInt16 status goes through Reussi, and a failure skips the later steps but never the closing
 * Finir call.
 */
using System;

namespace calvivio.dmp.vitale.exemple
{
    // Lit la carte Vitale comme l'application qui appelle cette bibliothèque :
    // lecteurs, présence de la carte, bénéficiaires et leur INSC, numéro de série.
    class Program
    {
        static void Main()
        {
            ApiLec apiLec = new ApiLec();
            bool bCarteTestOuDemo;

            // The && short-circuits, so ListeLecteur is called only when Init returned 0, and the
            // whole listing and reading block is skipped when either one fails.
            if (Reussi("Init", apiLec.Init()) && Reussi("ListeLecteur", apiLec.ListeLecteur())) {
                foreach (ApiLec.SInfosLecteur lecteur in apiLec.InfosLecteur) {
                    // nom_ressource is a fixed char array padded with NUL characters, and trimming
                    // them leaves just the reader name.
                    Console.WriteLine("Lecteur " + lecteur.num_lect + " : " + new string(lecteur.nom_ressource).TrimEnd('\0'));
                }
                Console.WriteLine(apiLec.CartePresente() ? "Carte présente" : "Aucune carte dans le lecteur");

                // bCarteTestOuDemo is printed only inside this block, so it is used only when
                // LectureCarte returned 0.
                if (Reussi("LectureCarte", apiLec.LectureCarte(out bCarteTestOuDemo))) {
                    foreach (ApiLec.SBeneFiciaire benef in apiLec.Beneficiaires) {
                        Console.WriteLine();
                        Console.WriteLine("NIR                 : " + benef.NIR);
                        Console.WriteLine("Nom usuel           : " + benef.NomUsuel);
                        Console.WriteLine("Nom de naissance    : " + benef.NomPatronymique);
                        Console.WriteLine("Prénom              : " + benef.PrenomUsuel);
                        Console.WriteLine("Naissance           : " + benef.DateNaissance + " (corrigée : " + benef.DateNaissanceCorrigée + ")");
                        Console.WriteLine("Rang de naissance   : " + benef.RandNaissance);
                        Console.WriteLine("Régime              : " + benef.CodeRegime);
                        Console.WriteLine("Caisse              : " + benef.CodeCaisse);
                        Console.WriteLine("Centre de gestion   : " + benef.CentreGestion);
                        Console.WriteLine("Numéro de série     : " + benef.NumSerie);
                        // The INSC is computed locally from the NIR, the usual first name and the
                        // birth date as read, not from the corrected date.
                        Console.WriteLine("INSC                : " + Insc.CalculINSC(benef.NIR, benef.PrenomUsuel, benef.DateNaissance));
                    }
                    Console.WriteLine();
                    Console.WriteLine(bCarteTestOuDemo ? "Carte de test ou de démonstration" : "Carte réelle");

                    if (Reussi("LectureNumSerie", apiLec.LectureNumSerie(out bCarteTestOuDemo))) {
                        Console.WriteLine("Numéro de série de la carte : " + apiLec.NumSerie);
                    }
                }
            }
            // Sits outside every condition, so the session is closed even when Init or a read
            // failed; its status is printed but not acted on.
            Reussi("Finir", apiLec.Finir());
        }

        /// <summary>
        /// Prints the call name and code only for a non-zero status and returns true only for 0,
        /// e.g. ("Init", 11) prints "Init : code 11" and returns false.
        /// </summary>
        static bool Reussi(string sAppel, UInt16 err)
        {
            if (err != 0) {
                Console.WriteLine(sAppel + " : code " + err);
            }
            return err == 0;
        }
    }
}

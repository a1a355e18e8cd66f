/*
 * Stand-in for SESAM-Vitale's card reader library (api_lec.dll / api_lec64.dll)
 * and for the reader device with a Vitale card in it: neither can be had here.
 * It exports the five functions that ApiLec calls, computed from the environment:
 *   VITALE_LECTEURS    the readers' names, separated by ';' (no reader when unset)
 *   VITALE_CARTE       the XML file of the card in the reader (no card when unset)
 *   VITALE_ETAT_CARTE  the card's state (4096, 0x1000: a test card; 0 when unset)
 * Built with: gcc -shared -fPIC -o libapi_lec.so api_lec.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

//-----------------------------------------------------------------------
//                             CONSTANTES
//-----------------------------------------------------------------------
#define COUPLEUR_VITALE         1

#define ETAT_CABSENTE           0
#define ETAT_CPRESENTE          1

#define ERR_CARTE_ABSENTE       11
#define ERR_SESSION_OUVERTE     21
#define ERR_SESSION_INCONNUE    26
#define ERR_PARAM_TAILLE        55

#define TAILLE_BUFFER           (200 * 1024)

typedef struct
{
    char            nom_ressource[256];
    unsigned char   mode_acces;
    unsigned char   indiceRM;
    unsigned char   isInit;
    unsigned short  num_lect;
    unsigned short  num_coupleur;
    unsigned short  type_carte;
} SInfosLecteur;

//-----------------------------------------------------------------------
//                               MEMBRES
//-----------------------------------------------------------------------
static int m_SessionOuverte = 0;

static unsigned short Resultat(unsigned short err, unsigned short *pusCodeErreur)
{
    *pusCodeErreur = err;
    return err;
}

//-----------------------------------------------------------------------
//                              FONCTIONS
//-----------------------------------------------------------------------
unsigned short Hn_Init(const char *pcChemin, unsigned short *pusMode, unsigned short *pusCodeErreur)
{
    *pusMode = 0;
    if (m_SessionOuverte) {
        return Resultat(ERR_SESSION_OUVERTE, pusCodeErreur);
    }
    m_SessionOuverte = 1;
    return Resultat(0, pusCodeErreur);
}

unsigned short Hn_Finir(unsigned short *pusCodeErreur)
{
    m_SessionOuverte = 0;
    return Resultat(0, pusCodeErreur);
}

unsigned short Hn_TestPresence(unsigned short usCoupleur, unsigned char *pucStatut, unsigned short *pusCodeErreur)
{
    const char *carte = getenv("VITALE_CARTE");
    FILE *f;

    *pucStatut = ETAT_CABSENTE;
    if (!m_SessionOuverte) {
        return Resultat(ERR_SESSION_INCONNUE, pusCodeErreur);
    }
    f = carte ? fopen(carte, "rb") : NULL;
    if (f) {
        *pucStatut = ETAT_CPRESENTE;
        fclose(f);
    }
    return Resultat(0, pusCodeErreur);
}

unsigned short Hn_LectureVitale(unsigned short sTempsAttente, char *pcDataOut, unsigned int *puiLgDataOut,
                                unsigned short *psEtatCarte, unsigned short *pusCodeErreur)
{
    const char *carte = getenv("VITALE_CARTE");
    const char *etat = getenv("VITALE_ETAT_CARTE");
    FILE *f;
    size_t lg;

    *puiLgDataOut = 0;
    *psEtatCarte = 0;
    if (!m_SessionOuverte) {
        return Resultat(ERR_SESSION_INCONNUE, pusCodeErreur);
    }
    f = carte ? fopen(carte, "rb") : NULL;
    if (!f) {
        return Resultat(ERR_CARTE_ABSENTE, pusCodeErreur);
    }
    lg = fread(pcDataOut, 1, TAILLE_BUFFER, f);
    fclose(f);
    if (lg == TAILLE_BUFFER) {
        return Resultat(ERR_PARAM_TAILLE, pusCodeErreur);
    }
    pcDataOut[lg] = '\0';
    *puiLgDataOut = (unsigned int) lg;
    *psEtatCarte = etat ? (unsigned short) strtoul(etat, NULL, 0) : 0;
    return Resultat(0, pusCodeErreur);
}

unsigned short Lec_ListeLecteurs(const char *pcChemin, SInfosLecteur *pListeLecteurs,
                                 unsigned short *pusNbLecteurs, unsigned short *pusCodeErreur)
{
    const char *lecteurs = getenv("VITALE_LECTEURS");
    unsigned short nb = 0;

    while (lecteurs && *lecteurs) {
        size_t lg = strcspn(lecteurs, ";");

        if (lg > 0) {
            if (pListeLecteurs) {
                SInfosLecteur *lecteur = &pListeLecteurs[nb];

                memset(lecteur, 0, sizeof(SInfosLecteur));
                memcpy(lecteur->nom_ressource, lecteurs, lg < 255 ? lg : 255);
                lecteur->num_lect = nb;
                lecteur->num_coupleur = COUPLEUR_VITALE;
                lecteur->isInit = (unsigned char) m_SessionOuverte;
            }
            nb++;
        }
        lecteurs += lg;
        if (*lecteurs == ';') lecteurs++;
    }
    *pusNbLecteurs = nb;
    return Resultat(0, pusCodeErreur);
}

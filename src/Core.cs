/*
 * Declares three enums for this namespace; Win11 grades each check with Etat, and only Probleme
 * entries count as blocking there.
 */
using System.Management;
using System.Security.Principal;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace TalteLin
{
public enum Etat { Ok, Attention, Probleme, Info }

public enum Genre { Logiciel, Demarrage, DossierDemarrage, Tache, Politique }

public enum TypeGain { Nettoyage, Doublons, Raccourcis, Demarrage, Desinstallation, Menaces, MisesAJour, Traces, Recuperation, PointRestauration, TestDisque, Infos, Turbo, Economie, Analyse }
} // namespace TalteLin

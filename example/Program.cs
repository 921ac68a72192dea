using System.Globalization;
using Daleks;
using UnityEngine;

/// <summary>
/// L'hôte de remplacement : la part de BepInEx (l'objet gestionnaire reçoit le plugin), la part
/// du jeu (démarrage jusqu'au menu), puis la boucle jusqu'à Application.Quit ou la limite de temps
/// simulé, en secondes (premier argument, 600 par défaut).
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Game.Boot();
        Engine.Run(args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 600f);
    }
}

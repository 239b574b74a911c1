namespace TriMusiqueFacile;

// Ce que le trieur vient de faire d'un fichier.
public enum Genre { Karaoke, Musique, Doublon, Image, Liste, Erreur }

// Un événement du journal : chaque action du trieur laisse une trace noir sur blanc.
public sealed class Evenement
{
    public Genre Genre;
    /// <summary>
    /// Stamped in local time when the object is created.
    /// </summary>
    public DateTime Heure = DateTime.Now;
    public string Fichier = "";
    public string Destination = "";
    public string Message = "";
}

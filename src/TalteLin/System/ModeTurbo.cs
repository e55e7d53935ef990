namespace TalteLin;

/// <summary>Un service proposé par le mode Turbo, tel que testé sur le système.</summary>
public class ServiceTurbo
{
    public string Nom { get; set; }
    public string Libelle { get; set; }
    public string Effet { get; set; }
    public bool Selected { get; set; }
    public string Etat { get; set; }
    public bool Disponible { get; set; }
}

/// <summary>Ce que le mode Turbo a changé — pour pouvoir tout annuler.</summary>
public class EtatTurbo
{
    public List<string> Services { get; set; } = new();
    public string? PlanAvant { get; set; }
    public DateTime Depuis { get; set; }
}

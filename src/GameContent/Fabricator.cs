/// <summary>
/// Inspectable with no members of its own; all behaviour comes from Inspectable.
/// </summary>
public class Fabricator : Inspectable {
    
}

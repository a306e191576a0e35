public class Fabricator : Inspectable {
    
}

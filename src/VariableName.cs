/*
 * Names in a recorded test. VariableName names the variable that holds a found object: Name is the
 * object's name cleaned to letters, Increment tells apart variables for objects of the same name, Path is
 * the object's path. Two variable names are equal when they name the same object (name and path), whatever
 * the increment: the recorder relies on it to fold a find into the action that follows on that object.
 * AltPath is an object path declared once as a variable at the top of the test (VariableDeclaration);
 * its Path is already escaped for a string literal.
 */
using System.Globalization;

public class VariableName
{
    public string Name;
    public int Increment;
    public string Path;

    public VariableName(string name, int increment, string path)
    {
        Name = name;
        Increment = increment;
        Path = path;
    }

    public override bool Equals(object obj)
    {
        return obj is VariableName other && other.Name == Name && other.Path == Path;
    }

    public override int GetHashCode()
    {
        return (Name + "|" + Path).GetHashCode();
    }

    public override string ToString()
    {
        return Increment > 0 ? Name + Increment.ToString(CultureInfo.InvariantCulture) : Name;
    }
}

public class AltPath
{
    public string Name;
    public string Path;

    public AltPath(string name, string path)
    {
        Name = name;
        Path = path;
    }
}

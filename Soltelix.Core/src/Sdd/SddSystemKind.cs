namespace Soltelix.Core.Sdd;

/// <summary>Тип системы наблюдения.</summary>
public enum SddSystemKind
{
    /// <summary>«Системы наблюдения за персоналом».</summary>
    Person,

    /// <summary>«Системы наблюдения за оборудованием».</summary>
    Machine,

    /// <summary>«Системы наблюдения за продукцией».</summary>
    Product,
}

namespace Models;

/// <summary>The product that a subscription sells.</summary>
public enum ProductTypeEnum
{
    Hub = 1
}

/// <summary>A user's access to a subscription; 1 is the super admin.</summary>
public enum AccessLevel
{
    SuperAdmin = 1,
    Admin = 2,
    Manager = 3,
    User = 4,
    Viewer = 5
}

/// <summary>How a hub revalidates its license.</summary>
public enum HubLicenseRevalidationMode
{
    Periodic = 1,
    Never = 2
}

using QuaraNo.Cms.Authentication;

namespace QuaraNo.Cms.Common;

/// <summary>
/// Identifies an account
/// </summary>
public interface IAccountIdentifier
{
    /// <summary>
    /// Account id
    /// </summary>
    uint Id { get; }
}

/// <summary>
/// A signed in account
/// </summary>
public interface iAccountModel : IAccountIdentifier
{
    /// <summary>
    /// Roles granted to the account
    /// </summary>
    CmsAuthorizationRoles Roles { get; }
}

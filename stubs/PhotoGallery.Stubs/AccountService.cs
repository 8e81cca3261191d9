// Stand-in for the gallery's PhotoGallery.Services.Account library: accounts and their password
// hashes, as the stand-in server's login uses them.
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using PhotoGallery.Data;
using PhotoGallery.Domain;

namespace PhotoGallery.Services.Account;

public interface IPasswordHasher
{
    string Hash(string password);

    bool Verify(string password, string hash);
}

/// <summary>
/// PBKDF2-SHA256 with a random salt, stored as "salt-hex:hash-hex".
/// </summary>
public class PasswordHasher : IPasswordHasher
{
    private const int _iterations = 100_000;

    public string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToHexString(salt)}:{Convert.ToHexString(derive(password, salt))}";
    }

    public bool Verify(string password, string hash)
    {
        string[] parts = hash.Split(':');
        return parts.Length == 2
            && CryptographicOperations.FixedTimeEquals(derive(password, Convert.FromHexString(parts[0])), Convert.FromHexString(parts[1]));
    }

    private static byte[] derive(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, _iterations, HashAlgorithmName.SHA256, 32);
}

public interface IAccountService
{
    Task<Result<Domain.Account>> CreateAsync(string loginName, string password, CancellationToken cancellationToken = default);

    Task<Result<Domain.Account>> AuthenticateAsync(string loginName, string password, CancellationToken cancellationToken = default);
}

public class AccountService(PhotoGalleryDbContext db, IPasswordHasher passwordHasher) : IAccountService
{
    public async Task<Result<Domain.Account>> CreateAsync(string loginName, string password, CancellationToken cancellationToken = default)
    {
        if (await db.Accounts.AnyAsync(a => a.LoginName == loginName, cancellationToken))
            return Result<Domain.Account>.Failure($"Account '{loginName}' already exists.");

        var account = new Domain.Account { LoginId = Guid.NewGuid(), LoginName = loginName, PasswordHash = passwordHasher.Hash(password) };
        db.Accounts.Add(account);
        await db.SaveChangesAsync(cancellationToken);
        return Result<Domain.Account>.Success(account);
    }

    public async Task<Result<Domain.Account>> AuthenticateAsync(string loginName, string password, CancellationToken cancellationToken = default)
    {
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.LoginName == loginName, cancellationToken);
        return account is not null && passwordHasher.Verify(password, account.PasswordHash)
            ? Result<Domain.Account>.Success(account)
            : Result<Domain.Account>.Failure("Wrong account or password.");
    }
}

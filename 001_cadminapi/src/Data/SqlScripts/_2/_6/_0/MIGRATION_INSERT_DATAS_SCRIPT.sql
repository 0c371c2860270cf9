-- First datas of the core database: the administrator norsatecAdmin (Role 1 = ADMIN). The hash is
-- ASP.NET Core Identity's (PasswordHasher, V3) of the first password given in the README.
INSERT INTO [dbo].[ABS_USERS] (
    [Id], [UserName], [NormalizedUserName], [EmailConfirmed], [PasswordHash], [SecurityStamp], [ConcurrencyStamp],
    [PhoneNumberConfirmed], [TwoFactorEnabled], [IsPasswordExpired], [Role], [DATE_CREATION], [AccountEnabled]
)
VALUES (
    LOWER(NEWID()), N'norsatecAdmin', N'NORSATECADMIN', 0,
    N'AQAAAAIAAYagAAAAEKnh1rzBiM7AbV4X67h2GxIx/HsdP1eB2deN2RyjjuyKXALx4Y+t80BMQjjGtLHcYw==',
    LOWER(NEWID()), LOWER(NEWID()), 0, 0, 0, 1, GETDATE(), 1
);

/*
 * Defines three user roles: Waiter, Cashier and Admin.
 */
namespace CYLABEX.Models;

public enum UserRole
{
    Waiter,
    Cashier,
    Admin
}

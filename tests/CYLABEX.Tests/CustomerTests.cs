using CYLABEX.Models;
using CYLABEX.Services;
using Xunit;

namespace CYLABEX.Tests;

public class CustomerTests
{
    [Theory]
    [InlineData("97 123-45-67", "+998971234567", true)]
    [InlineData("998971234567", "+998971234567", true)]
    [InlineData("+7 912 345 67 89", "+79123456789", false)]
    [InlineData("1234", "1234", false)]
    [InlineData("998", "", false)]
    [InlineData(null, "", false)]
    public void PhoneIsNormalised(string? raw, string normal, bool uzbek)
    {
        Assert.Equal(normal, CustomerBook.NormalizePhone(raw));
        Assert.Equal(uzbek, CustomerBook.IsValidUzPhone(raw));
    }

    [Fact]
    public void CustomerIsRememberedByPhoneWithRecentAddresses()
    {
        var data = new AppData();
        var day = new DateTime(2026, 1, 10);
        var c = CustomerBook.Remember(data, "97 123 45 67", " Ali ", "Chilonzor 5", day)!;
        Assert.Equal((1, "+998971234567", "Ali"), (c.Id, c.Phone, c.Name));

        for (var i = 1; i <= 5; i++) CustomerBook.Remember(data, "+998971234567", null, $"Manzil {i}", day.AddDays(i));
        CustomerBook.Remember(data, "998971234567", "", "MANZIL 2", day.AddDays(6));
        CustomerBook.Remember(data, "971234567", null, "Olib ketadi", day.AddDays(7));

        Assert.Same(c, Assert.Single(data.Customers));
        Assert.Equal("Ali", c.Name);
        Assert.Equal(new[] { "MANZIL 2", "Manzil 5", "Manzil 4", "Manzil 3", "Manzil 1" }, c.Addresses);
        Assert.Equal(day.AddDays(7), c.LastOrderAt);
        Assert.Same(c, CustomerBook.Find(data, "97-123-45-67"));
        Assert.Null(CustomerBook.Remember(data, "", "Nobody", "x", day));
        Assert.Equal(2, CustomerBook.Remember(data, "90 000 00 00", null, null, day)!.Id);
    }

    [Fact]
    public void DebtIsCreditSalesLessRepayments()
    {
        var data = new AppData();
        data.Payments.AddRange(new[]
        {
            new PaymentRecord { Type = DebtBook.PaymentType, Amount = 150000, Phone = "+998901111111", Customer = "Ali" },
            new PaymentRecord { Type = DebtBook.PaymentType, Amount = 99999, Phone = "+998901111111", Cancelled = true },
            new PaymentRecord { Type = "Naqd", Amount = 5000, Phone = "+998901111111" },
            new PaymentRecord { Type = DebtBook.PaymentType, Amount = 40000, Phone = "+998902222222" },
            new PaymentRecord { Type = DebtBook.PaymentType, Amount = 70000, Phone = "+998903333333" },
        });
        data.Customers.Add(new CustomerProfile { Phone = "+998903333333", Name = "Soliha" });
        data.DebtPayments.Add(new DebtPayment { Phone = "+998901111111", Amount = 100000 });
        data.DebtPayments.Add(new DebtPayment { Phone = "+998902222222", Amount = 40000 });

        Assert.Equal(50000, DebtBook.Balance(data, "+998901111111"));
        Assert.Equal(new[] { new DebtBook.Debtor("+998903333333", "Soliha", 70000), new DebtBook.Debtor("+998901111111", "Ali", 50000) },
            DebtBook.Debtors(data));
    }

    [Theory]
    [InlineData(100000, 5, 5000)]
    [InlineData(1010, 5, 51)] // 50.5 rounds up: no tiyin at the till
    [InlineData(0, 5, 0)]
    public void LoyaltyBonusIsAPercentOfThePayment(decimal amount, decimal percent, decimal bonus)
        => Assert.Equal(bonus, Loyalty.PercentOf(amount, percent));
}

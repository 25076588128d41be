/*
 * Provides the two registration steps for the domain-event interceptor.
 * AddDomainEventDispatchInterceptor must run on the service collection first.
 * UseDomainEventDispatch then resolves that scoped instance from the given provider and attaches
 * it to the context options, so every context built with that provider shares one interceptor per
 * scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melnolio.Common.Infrastructure.DataBase.Interceptors;

namespace Melnolio.Common.Infrastructure.DataBase.DomainEvents;

public static class DomainEventDispatchExtensions
{
	/// <summary>
	/// Регистрирует <see cref="DomainEventDispatchInterceptor"/> как scoped-сервис в DI-контейнере.
	/// </summary>
	public static IServiceCollection AddDomainEventDispatchInterceptor(
		this IServiceCollection services)
	{
		services.AddScoped<DomainEventDispatchInterceptor>();
		return services;
	}

	/// <summary>
	/// Подключает dispatch domain-ивентов в <see cref="DbContext"/>.SaveChanges.
	/// </summary>
	public static DbContextOptionsBuilder UseDomainEventDispatch(
		this DbContextOptionsBuilder builder,
		IServiceProvider serviceProvider)
	{
		// GetRequiredService throws if AddDomainEventDispatchInterceptor was not called on the
		// collection behind this provider.
		builder.AddInterceptors(serviceProvider.GetRequiredService<DomainEventDispatchInterceptor>());
		return builder;
	}
}

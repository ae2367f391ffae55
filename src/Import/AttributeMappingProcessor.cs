/*
 * Copies field and reference values from a source exchange object into a destination one, guided
 * by the attributes of a source and a destination entity. Each public Process overload first
 * resolves a matching pair of attributes by name. It then hands them to the plain or the reference
 * copier, which reads the value from the source package and appends it to the destination. Pairs
 * that cannot be resolved, values absent from the source and names already present in the
 * destination are skipped with a warning, so the first mapping applied to a destination name wins.
 */
using System;
using System.Linq;
using LanDocs.Common.Client.ApiInterfaces;
using LanDocs.Common.Exchange.Script.Common;
using LanDocs.Common.Interfaces;
using LanDocs.Repository;

namespace VALRETRA.Common.Helpers.Import;

public class AttributeMappingProcessor
{
	private readonly ExchangeObject _source;
	/// <summary>
	/// Only this object is changed; its Fields and References lists grow as mappings are processed.
	/// </summary>
	private readonly ExchangeObject _dest;
	private readonly IEntity _sourceEntity;
	private readonly IEntity _destinationEntity;
	private readonly ILog _log;

	public AttributeMappingProcessor(
		ExchangeObject source,
		ExchangeObject dest,
		IEntity sourceEntity,
		IEntity destinationEntity,
		ILog log)
	{
		_source = source;
		_dest = dest;
		_sourceEntity = sourceEntity;
		_destinationEntity = destinationEntity;
		_log = log;
	}

	/// <summary>
	/// Both sides use the same name, and the pair always goes to the plain copier, which searches
	/// Fields even when both attributes are reference attributes.
	/// </summary>
	public void Process(ExchangeObjectField field)
	{
		_log.Info($"Обрабатываем поле {field.Name}");
		if (!TryGetAttributes(field.Name, field.Name, out var sourceAttribute, out var dstAttribute))
		{
			return;
		}

		ProcessPlainAttribute(sourceAttribute, dstAttribute);
	}

	public void Process(ExchangeObjectReferenceField refField)
	{
		_log.Info($"Обрабатываем ссылочное поле {refField.Name}");
		if (!TryGetAttributes(refField.Name, refField.Name, out var sourceAttribute, out var dstAttribute))
		{
			return;
		}

		// A resolved pair that is not made of reference attributes is dropped here without a log
		// entry.
		if (sourceAttribute is IReferenceAttribute refAttribute &&
		    dstAttribute is IReferenceAttribute dstRefAttribute)
		{
			ProcessReferenceAttribute(refAttribute, dstRefAttribute);
		}
	}

	public void Process(string srcAttrName, string dstAttrName)
	{
		_log.Info($"Обрабатываем соответствие: [{_sourceEntity.Name}.{srcAttrName}] -> [{_destinationEntity.Name}.{dstAttrName}]");

		if (!TryGetAttributes(srcAttrName, dstAttrName, out var sourceAttribute, out var dstAttribute))
		{
			return;
		}

		// Reference pairs go to References and all others to Fields. For example, Process("Title",
		// "Name") with Title = "X" in the source and no Name in the destination appends a Name
		// field holding "X".
		if (sourceAttribute is IReferenceAttribute refAttribute &&
		    dstAttribute is IReferenceAttribute dstRefAttribute)
		{
			ProcessReferenceAttribute(refAttribute, dstRefAttribute);
			return;
		}

		ProcessPlainAttribute(sourceAttribute, dstAttribute);
	}

	private bool TryGetAttributes(string srcAttrName, string dstAttrName, out IAttribute srcAttribute,
		out IAttribute dstAttribute)
	{
		// Names match ignoring case; if several attributes share a name, the first in
		// AllAttributes is used.
		srcAttribute = _sourceEntity.AllAttributes.FirstOrDefault(a =>
			a.Name.Equals(srcAttrName, StringComparison.OrdinalIgnoreCase));
		dstAttribute = _destinationEntity.AllAttributes.FirstOrDefault(a =>
			a.Name.Equals(dstAttrName, StringComparison.OrdinalIgnoreCase));

		if (srcAttribute == null)
		{
			_log.Warn(
				$"В соответствии указан исходный атрибут [{_sourceEntity.Name}.{srcAttrName}], но сущность не содержит такого атрибута. Пропускаем");
			return false;
		}

		if (dstAttribute == null)
		{
			_log.Warn(
				$"В соответствии указан атрибут назначения [{_destinationEntity.Name}.{dstAttrName}], но сущность не содержит такого атрибута. Пропускаем");
			return false;
		}

		// Runtime types must be identical, not just compatible, so both sides are either reference
		// attributes or neither is.
		if (srcAttribute.GetType() != dstAttribute.GetType())
		{
			_log.Warn(
				$"В соответствии указано [{_sourceEntity.Name}.{srcAttrName}]({srcAttribute.GetType()}) -> [{_destinationEntity.Name}.{dstAttrName}]({dstAttribute.GetType()}). Но атрибуты сущностей имеют разный тип. Пропускаем");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Обработка обычных полей (не ссылок)
	/// </summary>
	/// <param name="srcAttribute">Атрибут сущности источника</param>
	/// <param name="dstAttribute">Атрибут сущности назначения</param>
	private void ProcessPlainAttribute(IAttribute srcAttribute, IAttribute dstAttribute)
	{
		if (srcAttribute == null || dstAttribute == null)
		{
			_log.Debug($"Один из атрибутов не передан srcAttribute=[{srcAttribute}], dstAttribute=[{dstAttribute}]");
			return;
		}

		var field = _source.Fields.FirstOrDefault(f =>
			f.Name.Equals(srcAttribute.Name, StringComparison.OrdinalIgnoreCase));

		if (field == null)
		{
			_log.Warn($"Атрибут {srcAttribute.Name} не передан в пакете. Пропускаем");
			return;
		}

		// Only the name is checked, so any existing destination field blocks the copy whatever its
		// value.
		var dstField = _dest.Fields.Any(r => r.Name.Equals(dstAttribute.Name, StringComparison.OrdinalIgnoreCase));
		if (dstField)
		{
			_log.Warn($"Атрибут {dstAttribute.Name} уже заполнен. Пропускаем");
			return;
		}

		// OwnerEntityName is taken from the destination attribute's Owner, not from
		// _destinationEntity.
		_dest.Fields.Add(new ExchangeObjectField
		{
			Name = dstAttribute.Name, Value = field.Value,
			OwnerEntityName = dstAttribute.Owner.Name
		});
	}

	/// <summary>
	/// Обработка ссылок
	/// </summary>
	/// <param name="srcAttribute">Атрибут сущности источника</param>
	/// <param name="dstAttribute">Атрибут сущности назначения</param>
	private void ProcessReferenceAttribute(IReferenceAttribute srcAttribute, IReferenceAttribute dstAttribute)
	{
		if (srcAttribute == null || dstAttribute == null)
		{
			_log.Debug(
				$"Один из ссылочных атрибутов не передан srcAttribute=[{srcAttribute}], dstAttribute=[{dstAttribute}]");
			return;
		}

		var field = _source.References.FirstOrDefault(f =>
			f.Name.Equals(srcAttribute.Name, StringComparison.OrdinalIgnoreCase));

		if (field == null)
		{
			_log.Warn($"Ссылочный атрибут {srcAttribute.Name} не передан в пакете. Пропускаем");
			return;
		}

		var dstField = _dest.References.Any(r => r.Name.Equals(dstAttribute.Name, StringComparison.OrdinalIgnoreCase));
		if (dstField)
		{
			_log.Warn($"Ссылочный атрибут {dstAttribute.Name} уже заполнен. Пропускаем");
			return;
		}

		// EntityName comes from the destination attribute's Entity, and the source reference's
		// Value is carried over as is.
		_dest.References.Add(new ExchangeObjectReferenceField
		{
			EntityName = dstAttribute.Entity.Name, Name = dstAttribute.Name, Value = field.Value,
			OwnerEntityName = dstAttribute.Owner.Name
		});
	}
}

/*
 * Serves as a base for objects that hold typed states, properties and reactions, together with a
 * static id registry and reflection-based JSON save and load. Awake calls Construct, Start calls
 * Init, and each Update runs Segment, which initializes properties, assesses every state with the
 * frame time, then expresses properties. toJson writes public instance fields by kind, with scene
 * object references written as ids. FromJson reads fields back and queues scene object references
 * in m_referenceList, which AssignReferences resolves through the registry once the referenced
 * objects have set their ids. DelayedImpulse issues an impulse after waiting out a delay counted
 * in frame time.
 */
using System.Reflection;
using System.Collections;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace V
{
public class SceneObject : MonoBehaviour
{

	protected string m_id;
	public string Id {get{ return m_id;}}
	/// <summary>
	/// An unknown id yields null from the Hashtable indexer, which the cast passes through.
	/// </summary>
	public static SceneObject Get(string id)
	{
		return (SceneObject)m_registry[id];
	}

	protected void Set(string id)
	{
		// Re-registering removes the old id first, so one object holds one entry; setting a second
		// object to an existing id replaces the earlier entry.
		if(m_id != null)
			m_registry.Remove(m_id);
		m_id = id;
		m_registry[m_id] = this;
	}
	/// <summary>
	/// Static, so the ids of every subclass share one table.
	/// </summary>
	protected static Hashtable m_registry = new Hashtable();
	private Dictionary<StateType, State> States = new Dictionary<StateType, State>();
	protected List<Property> Properties = new List<Property>();
	protected List<Reaction> Reactions = new List<Reaction>();
	
	/// <summary>
	/// One pending reference, holding the field to fill, the element index when that field is an
	/// array, and the id to look up.
	/// </summary>
	protected class ReferenceItem
	{
		public FieldInfo field;
		public int index;
		public string id;
		public ReferenceItem(FieldInfo p_field, string p_reference){field=p_field;id=p_reference;}
		public ReferenceItem(FieldInfo p_field, int p_index, string p_id){field=p_field; index=p_index; id=p_id;}
	}
	protected List<ReferenceItem> m_referenceList = new List<ReferenceItem>();

	/// <summary>
	/// Filled on the first Segment from States.Values, so states must be added before the first
	/// Update, because later ones are not assessed.
	/// </summary>
	private State[] stateArray;
	public enum StateType
	{
		ACTIVE,
		FOCUS,
		VISIBLE,
		ENABLE,
		DRAG,
		EXPIRE,
		FREEZE
	}

	public SceneObject(GameObject g):base(g)
	{ }

	public void AddState(StateType stateType, State state)
	{
		// Dictionary.Add throws when a state of the same type was already added. The name combines
		// this object's ToString with the type.
		state.name = "" + this + " stateType:" + stateType;
		States.Add(stateType, state);
	}

	public State GetState(StateType stateType)
	{
		// Throws KeyNotFoundException for a type never added; IsFocusable checks HasState first
		// for this reason.
		return States[stateType];
	}

	public bool HasState(StateType stateType)
	{
		return States.ContainsKey(stateType);
	}

	protected virtual void Segment()
	{
		// Order matters: properties initialize, every state advances by Time.deltaTime, and then
		// properties express.
		for(int i = 0; i < Properties.Count; i++)
		{
			Properties[i].Initialize();
		}
		
		if(stateArray == null)
		{
			var stateValues = States.Values;
			stateArray = new State[stateValues.Count];
			int index = 0;
			foreach(State state in stateValues)
			{
				stateArray[index++] = state;
			}
		}
		for(int i=0; i < stateArray.Length; i++)
		{
			stateArray[i].Assess(Time.deltaTime);
		}

		for(int i = 0; i < Properties.Count; i++)
		{
			Properties[i].Express();
		}
	}

	#region Serialization
	public virtual void toJson(Newtonsoft.Json.JsonWriter js)
	{
		// Reads the runtime type, so a subclass's public fields are included, and static ones are
		// skipped below.
		var fields = this.GetType().GetFields();
		foreach(var field in fields)
		{
			if(field.IsStatic)
				continue;
			if(field.FieldType.IsArray)
			{
				js.WritePropertyName(field.Name);
				System.Array sceneObjects = (System.Array)field.GetValue(this);
				// A null array is written as an empty one.
				js.WriteStartArray();
				if(sceneObjects != null)
				{
					foreach(var obj in sceneObjects)
					{
						// Null elements are written as the string "null" and scene objects as
						// their id, which FromJson queues for AssignReferences.
						if(obj==null)
							js.WriteValue("null");
						else if(obj.GetType().IsSubclassOf(typeof(SceneObject)))
						{
							SceneObject sobj = (SceneObject)obj;
							js.WriteValue(sobj.m_id);
						}
						else
							js.WriteValue(obj.ToString());
					}
				}
				js.WriteEndArray();
			}
			else if(field.FieldType.IsPrimitive)
			{
				js.WritePropertyName(field.Name);
				js.WriteValue(field.GetValue(this));
			}
			else if(field.FieldType.IsSubclassOf(typeof(SceneObject)))
			{
				js.WritePropertyName(field.Name);
				SceneObject sobj = (SceneObject)field.GetValue(this);
				if(sobj==null)
					js.WriteValue("null");
				else
					js.WriteValue(sobj.m_id);
			}
			else if(field.FieldType.IsSubclassOf(typeof(Texture)))
			{
				// Textures are stored by name only, and FromJson passes that string to
				// TextureEx.CreateFromFile for Texture2D fields.
				js.WritePropertyName(field.Name);
				Texture t = (Texture)field.GetValue(this);
				js.WriteValue(t == null ? null : t.name);
			}
			else
			{
				// Everything else, including strings and enums, is written through ToString, which
				// FromJson's string and Enum.Parse branches read back.
				js.WritePropertyName(field.Name);
				object obj = field.GetValue(this);
				if(obj==null)
					js.WriteNull();
				else
					js.WriteValue(obj.ToString());
			}
		}
	}

	public void FromJson(JsonReader reader)
	{
		while(reader.Read())
		{
			// Reading stops at the EndObject that closes this object, and an "id" property
			// registers the object through Set.
			if(reader.TokenType==JsonToken.EndObject) 
				return;
			if(reader.TokenType == JsonToken.PropertyName)
			{
				string fieldName = (string)reader.Value;
				if(fieldName.Equals("id"))
				{
					reader.Read();
					Set( (string)reader.Value );
				}
				else
				{
					var field = this.GetType().GetField(fieldName);
					// Arrays are rebuilt at the read length; scene object elements are filled
					// later by AssignReferences, other elements from the values read.
					if(field.FieldType.IsArray)
					{
						// This Read moves onto StartArray. The counter i then counts every
						// element, including scene object ids that go to m_referenceList instead
						// of values.
						reader.Read();
						int i = 0;
						var values = new List<object>();
						while(reader.Read())
						{
							if(reader.TokenType==JsonToken.EndArray) // end of array
							{
								// The array is created with length i, but only values is copied,
								// starting at index 0, so scene object arrays keep empty slots
								// until AssignReferences fills them.
								var array = System.Array.CreateInstance(field.FieldType.GetElementType(), i);
								for(int j = 0; j < values.Count; j++)
									array.SetValue(Convert.ChangeType(values[j], field.FieldType.GetElementType()), j);
								field.SetValue(this, array);
								break;
							}
							else if(field.FieldType.GetElementType().IsSubclassOf(typeof(SceneObject)))
							{
								m_referenceList.Add(new ReferenceItem(field, i, (string)reader.Value));
							}
							else
								values.Add(reader.Value);
							i++;
						}
					}
					else if(typeof(Texture2D).IsAssignableFrom(field.FieldType))
					{
						reader.Read();
						var tex = reader.Value == null ? null : TextureEx.CreateFromFile(reader.Value.ToString());
						field.SetValue(this, tex);
					}
					else if(field.FieldType.IsPrimitive)
					{
						reader.Read();
						// Floats use Convert.ToSingle because JSON numbers are read as double.
						if(field.FieldType==typeof(float))
							field.SetValue(this, Convert.ToSingle(reader.Value));
						else
							field.SetValue(this, Convert.ChangeType(reader.Value, field.FieldType));
					}
					else if(field.FieldType == typeof(string))
					{
						reader.Read();
						field.SetValue(this, (string)reader.Value);
					}
					else if(field.FieldType.IsEnum)
					{
						reader.Read();
						field.SetValue(this, Enum.Parse(field.FieldType, (string)reader.Value));
					}
					else if(field.FieldType.IsSubclassOf(typeof(SceneObject)))
					{
						reader.Read();
						// Stored for AssignReferences, because the target may not be registered
						// yet.
						m_referenceList.Add(new ReferenceItem(field, (string)reader.Value));
					}

				}
			}
		}
	}
	/// <summary>
	/// Call this after every object has run FromJson so that all ids are registered. A plain field
	/// keeps its value when the id is unknown, while an array slot is set to null.
	/// </summary>
	public void AssignReferences()
	{
		foreach(var r in m_referenceList)
		{
			if( ! r.field.FieldType.IsArray)
			{
				var obj = SceneObject.Get(r.id);
				if(obj != null)
				{
					r.field.SetValue(this, obj);
				}
			}
			else
			{
				var arr = r.field.GetValue(this) as System.Array;
				arr.SetValue(SceneObject.Get(r.id), r.index);
			}
		}
	}
	#endregion Serialization

	protected virtual void Construct(){}

	protected virtual void Init(){}

	public override void Awake()
	{ 
		// Unity runs Awake before Start, so Construct's child lookups are complete before any Init
		// reads them.
		Construct(); 
	}

	public override void Start()
	{
		Init();
		if(States.ContainsKey(StateType.VISIBLE))
		{
			State visibleState = States[StateType.VISIBLE];
			Reaction activate = new Reaction();
			activate.ImpulseType = ImpulseType.StateChange;
			activate.Condition = (details) => details.State == visibleState && details.FromState == State.StatusType.NONBEING;
			activate.Action = (impulse, details) => gameObject.SetActive(true);
			Reaction deactivate = new Reaction();
			deactivate.ImpulseType = ImpulseType.StateChange;
			deactivate.Condition= (details) => details.State == visibleState && details.ToState == State.StatusType.NONBEING;
			deactivate.Action = (impulse, details) => gameObject.SetActive(false);
		}
	}
	
	public override void Update()
	{
 		Segment();
 	}

	public GameObject FindChild(string name)
	{
		return FindChild(this.gameObject, name);
	}

	/// <summary>
	/// Depth-first: each child is checked by name and then its whole subtree before the next
	/// sibling is tried, and the result is null when no descendant matches.
	/// </summary>
	public static GameObject FindChild(GameObject parent, string name)
	{
		GameObject child = null;
		foreach(Transform trans in parent.transform)
		{
			if(trans.name==name)
			{
				child=trans.gameObject;
				break;
			}
			child = FindChild(trans.gameObject, name);
			if(child != null)
				break;
		}
		return child;
	}

	public virtual bool IsFocusable()
	{
		// An object with no VISIBLE state is always focusable.
		return !HasState(StateType.VISIBLE) || GetState(StateType.VISIBLE).IsOn();
	}

	protected void DelayedImpulse(Impulse impulse, ImpulseDetails details, float delay)
	{
		StartCoroutine(DelayedImpulseSubroutine(impulse, details, delay));
	}

	public IEnumerator DelayedImpulseSubroutine(Impulse impulse, ImpulseDetails details, float delay)
	{
		float accum = 0;
		// Frame time is added and one frame is waited per step until the total exceeds delay, so a
		// delay of 0 still waits one frame before issuing.
		while(accum <= delay)
		{
			accum += Time.deltaTime;
			yield return null;
		}
		
		impulse.Issue(details);
	}
};

}

/// <summary>
/// Holds only integer constants named as event identifiers, with no logic of its own. The values
/// fall into separate bands. Negatives from -40 to -250 cover server list, cheat, input, focus,
/// scene-load and drag events, and 0 is a test event. Values 20 to 85 cover production, unlocks,
/// level-ups, store, quest, pirate, shelves and hire events. Values 10100 to 10106 cover adding and
/// deleting explore, sea, cloud and line-point entries. All values are distinct, so each constant
/// can be told apart; a new entry must take an unused value to keep that true.
/// </summary>
public class EventCode
{
	public const int EVENT_TEST_TEST = 0;

	public const int EVENT_GET_SERVER_LIST = -40;

	public const int EVENT_CHEAT_OPEN = -98;

	public const int EVENT_CHEAT_CMD = -99;

	public const int EVENT_MOUSE_TOUCH = -100;

	public const int EVENT_INVOKE_RESULT = -101;

	public const int EVENT_FOCUS_CHANGE = -102;

	public const int EVENT_SCENE_LOADED = -120;

	public const int EVENT_DRAG_START = -220;

	public const int EVENT_DRAG_END = -230;

	public const int EVENT_UI_DRAGDROP_START = -240;

	public const int EVENT_UI_DRAGDROP_RELEASE = -250;

	public const int EVENT_REFRESH_AWAIT_UI = 20;

	public const int EVENT_PRODUCING_PAUSE = 28;

	public const int EVENT_PRODUCING_CONTINUE = 29;

	public const int EVENT_REQUEST_PRODUCING = 31;

	public const int EVENT_START_PRODUCING = 32;

	public const int EVENT_FINISH_PRODUCING = 33;

	public const int EVENT_UNLOCK_FORMULA = 40;

	public const int EVENT_UNLOCK_NEW_BUYER = 41;

	public const int EVENT_SOLD_GOOD_FINISH = 42;

	public const int EVENT_BUYER_LEVEL_UP = 50;

	public const int EVENT_ROLE_LEVEL_UP = 51;

	public const int EVENT_ROLE_ACHIEVEMENT_UP = 52;

	public const int EVENT_ROLE_EXPLORE_UP = 53;

	public const int EVENT_BUILDING_LEVEL_UP = 54;

	public const int EVENT_STORE_CHANGED = 60;

	public const int EVENT_TOUCH_BUILDING_NOTIFY = 70;

	public const int EVENT_QUEST_UNLOCK = 71;

	public const int EVENT_QUEST_COMMITED_OK = 72;

	public const int EVENT_UPGRADE_BUILD_FINISH = 73;

	public const int EVENT_PIRATER_START_GOTOSEA = 80;

	public const int EVENT_PIRATER_GET_REWARD = 81;

	public const int EVENT_PIRATER_STOP_SEA = 82;

	public const int EVENT_PIRATER_RETURN = 83;

	public const int EVENT_SHELVES_CHANGED = 84;

	public const int EVENT_HIRE_HERO_CHANGED = 85;

	public const int ADD_EXPLORE = 10100;

	public const int ADD_SEA_EVENT = 10101;

	public const int DEl_SEA_EVENT = 10102;

	public const int ADD_CLOUD_EVENT = 10103;

	public const int DEL_CLOUD_EVENT = 10104;

	public const int ADD_LINE_POINT = 10105;

	public const int DEL_LINE_POINT = 10106;
}

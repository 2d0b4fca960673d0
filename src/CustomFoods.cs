/*
 * Adds new foods to the game through Jotunn: three fixed foods (an ale, a sweet cake baked from a
 * dough, and a sausage) and a table of dishes, each built on an existing donor item and given its
 * own names, stats, recipe and recolored icon and model. Bind creates a config toggle for each
 * food, and every toggle change calls EnsureRecipes. Register waits until Jotunn, the fixed donors
 * and the oven exist. It then adds localized texts, creates the items, recipes and oven
 * conversions, and sets _registered. After that, later Register calls and toggle changes only run
 * EnsureRecipes, which resets each food's stats, switches recipes on or off and keeps the fixed
 * foods at their donor's station. Dishes with a raw donor are made as an uncooked piece and baked
 * in the oven, and the other dishes are crafted directly.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QUAVETO
{
    /// <summary>
    /// Being static, its fields last for the whole process, so _registered and the config entries
    /// carry over between repeated Register calls.
    /// </summary>
    internal static class CustomFoods
    {
        /// <summary>
        /// Toggles for the three fixed foods, set by Bind. They stay null until Bind runs, and
        /// EnsureRecipes reads a null toggle as enabled. _cake switches the dough recipe, because
        /// the cake itself is only reached through the oven.
        /// </summary>
        private static ConfigEntry<bool> _ale;
        private static ConfigEntry<bool> _cake;
        private static ConfigEntry<bool> _sausage;

        /// <summary>
        /// Names of the new prefabs. EnsureStats and RecipeOf look them up in ObjectDB by these
        /// names, so they must match the names passed to CustomItem in AddAle, AddCake and
        /// AddSausage.
        /// </summary>
        private const string AlePrefab = "QUAVETO_NordicAle";
        private const string DoughPrefab = "QUAVETO_SweetCakeUncooked";
        private const string CakePrefab = "QUAVETO_SweetCake";
        private const string SausagePrefab = "QUAVETO_ChickenSausage";
        /// <summary>
        /// Donors for the fixed foods. The ale, dough and sausage donors are cloned, and their
        /// recipes supply the crafting station in CopyStation and EnsureRecipes. Register returns
        /// early while any of these or the oven is missing.
        /// </summary>
        private const string AleDonor = "Lingondricka";
        private const string DoughDonor = "VikingCupcakeUncooked";
        private const string CakeDonor = "VikingCupcake"; // only its status effect, eat animation and burn time are copied
        private const string SausageDonor = "Sausages";
        /// <summary>
        /// Every CookingConversionConfig built here uses this station, both for the sweet cake and
        /// for each dish that has a raw donor.
        /// </summary>
        private const string Oven = "piece_oven"; // baking time is copied from its conversions
        /// <summary>
        /// Set once Register has created the items, even when some of them failed. From then on
        /// Register only re-runs EnsureRecipes, and EnsureRecipes does nothing while this is false.
        /// Register leaves it false when a fixed donor is missing, so a later call can try again.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Table of extra dishes, walked in this order by Bind, Stats, DishTexts, Register and
        /// EnsureRecipes. Each entry is cloned from Donor. An entry with RawDonor becomes an
        /// uncooked piece that is baked in the oven; any other entry becomes an item crafted
        /// directly. Entries with DefaultOn false start with their toggle off.
        /// </summary>
        private static readonly Dish[] Dishes =
        {
            new Dish
            {
                // Traced example: Key HoneyGlazedHam gives prefab QUAVETO_HoneyGlazedHam and token
                // item_quaveto_honeyglazedham. Amount 2 yields two per craft at cauldron level 1,
                // and Minutes 25 becomes a burn time of 25 * 60 = 1500 in AddPlainDish. Each
                // Requirements pair is a prefab id with a count, and all of them must exist or
                // AddNewDish skips the dish.
                Key = "HoneyGlazedHam", Donor = "CookedMeat", Station = CraftingStations.Cauldron, Level = 1, Amount = 2,
                Requirements = new[] { ("RawMeat", 1), ("NeckTail", 1), ("Honey", 2), ("Dandelion", 2) },
                Health = 28f, Stamina = 28f, Regen = 2f, Minutes = 25f, Color = HamColor,
                English = "Honey-Glazed Ham", Russian = "Медовый окорок",
                EnglishDesc = "Boar meat and neck tail in a glaze of honey and dandelion. Plain food a hunter can live on.",
                RussianDesc = "Кабанье мясо и хвост никса в глазури из мёда и одуванчика. Простая еда, на которой охотник живёт весь день."
            },
            new Dish
            {
                Key = "ForestRagout", Donor = "DeerStew", Station = CraftingStations.Cauldron, Level = 1, Amount = 1,
                Requirements = new[] { ("DeerMeat", 1), ("Carrot", 2), ("Blueberries", 3), ("MushroomYellow", 1) },
                Health = 34f, Stamina = 34f, Regen = 3f, Minutes = 25f, Color = RagoutColor,
                English = "Forest Ragout", Russian = "Лесное рагу",
                EnglishDesc = "Venison slow-cooked with carrots, blueberries and yellow mushrooms from under the pines.",
                RussianDesc = "Оленина, томлёная с морковью, черникой и жёлтыми грибами из-под сосен."
            },
            new Dish
            {
                Key = "RoyalPulledBear", PrefabName = "SuperPulledBear", Donor = "PulledBear", Station = CraftingStations.Cauldron, Level = 1, Amount = 2,
                Requirements = new[] { ("CookedBjornMeat", 2), ("Carrot", 4), ("Blueberries", 6) },
                Health = 50f, Stamina = 50f, Regen = 4f, Minutes = 30f, Color = RoyalBearColor,
                English = "Royal Pulled Bear", Russian = "Королевская медвежатина",
                EnglishDesc = "Bear meat stewed in a dark berry sauce with carrots, served on a golden dish. A meal for a king's table.",
                RussianDesc = "Медвежатина, томлённая в тёмном ягодном соусе с морковью, на золотом блюде. Еда для королевского стола."
            },
            new Dish
            {
                Key = "BogGoulash", Donor = "BlackSoup", Station = CraftingStations.Cauldron, Level = 2, Amount = 1,
                Requirements = new[] { ("Bloodbag", 1), ("Entrails", 2), ("Turnip", 2), ("Thistle", 1) },
                Health = 38f, Stamina = 38f, Regen = 3f, Minutes = 25f, Color = GoulashColor,
                English = "Bog Goulash", Russian = "Болотный гуляш",
                EnglishDesc = "Thick and dark, like the swamp it came from. It tastes better than it looks.",
                RussianDesc = "Густой и тёмный, как болото, из которого он родом. На вкус лучше, чем на вид."
            },
            new Dish
            {
                Key = "BogFishStew", Donor = "SerpentStew", Station = CraftingStations.Cauldron, Level = 2, Amount = 1,
                Requirements = new[] { ("FishRaw", 2), ("Mushroom", 2), ("RawMeat", 1) },
                Health = 60f, Stamina = 15f, Regen = 2f, Minutes = 25f, Color = BogFishColor,
                English = "Bog Fisherman's Stew", Russian = "Похлёбка болотного рыбака",
                EnglishDesc = "Fish and boar meat stewed with mushrooms over a slow fire. Heavy food for a long day in the mire.",
                RussianDesc = "Рыба и кабанье мясо, томлёные с грибами на медленном огне. Сытная еда для долгого дня на болоте."
            },
            new Dish
            {
                Key = "HoneyMountainCatch", Donor = "FishCooked", Station = CraftingStations.Cauldron, Level = 3, Amount = 1,
                Requirements = new[] { ("FishRaw", 2), ("WolfMeat", 2), ("Honey", 2) },
                Health = 65f, Stamina = 20f, Regen = 3f, Minutes = 25f, Color = MountainCatchColor,
                English = "Honey-Glazed Mountain Catch", Russian = "Горный улов в меду",
                EnglishDesc = "Fish and wolf meat roasted in a honey glaze. It keeps a hunter warm on the cold slopes.",
                RussianDesc = "Рыба и волчатина, запечённые в медовой глазури. Греет охотника на холодных склонах."
            },
            new Dish
            {
                Key = "FrostChowder", Donor = "OnionSoup", Station = CraftingStations.Cauldron, Level = 3, Amount = 1,
                Requirements = new[] { ("WolfMeat", 1), ("Onion", 3), ("FreezeGland", 1), ("Mushroom", 2) },
                Health = 44f, Stamina = 44f, Regen = 3f, Minutes = 25f, Color = ChowderColor,
                English = "Frost Chowder", Russian = "Морозная похлёбка",
                EnglishDesc = "Wolf meat and onions in a broth that bites back with mountain cold.",
                RussianDesc = "Волчатина и лук в бульоне, который кусается горным холодом."
            },
            new Dish
            {
                Key = "LoxFlatbread", Donor = "FishWraps", Station = CraftingStations.Cauldron, Level = 4, Amount = 1,
                Requirements = new[] { ("LoxMeat", 1), ("BarleyFlour", 3), ("Cloudberry", 3), ("Onion", 1) },
                Health = 50f, Stamina = 50f, Regen = 4f, Minutes = 30f, Color = FlatbreadColor,
                English = "Lox Flatbread", Russian = "Лепёшка с мясом быкоящера",
                EnglishDesc = "Barley flatbread around lox meat and cloudberries. Food for a long ride across the plains.",
                RussianDesc = "Ячменная лепёшка с мясом быкоящера и морошкой. Еда для долгого пути по равнинам."
            },
            new Dish
            {
                Key = "MistlandPie", Donor = "LoxPie", RawDonor = "LoxPieUncooked", Station = CraftingStations.FoodPreparationTable, Level = 1, Amount = 1,
                Requirements = new[] { ("HareMeat", 1), ("MushroomJotunPuffs", 2), ("MushroomMagecap", 1), ("ChickenEgg", 1), ("BarleyFlour", 4) },
                Health = 55f, Stamina = 55f, Eitr = 25f, Regen = 5f, Minutes = 30f, Color = MistPieColor, RawColor = MistPieRawColor,
                English = "Mistland Pie", Russian = "Туманный пирог",
                EnglishDesc = "A pie that smells of mist and magecap. Filling, and it gives a little eitr too.",
                RussianDesc = "Пирог с запахом тумана и волшебного гриба. Сытный, и к тому же даёт немного эйтра.",
                RawEnglishDesc = "Hare meat and mushrooms under a barley crust. Bake it in an oven.",
                RawRussianDesc = "Зайчатина и грибы под ячменной коркой. Выпеките его в печи."
            },
            new Dish
            {
                Key = "EmberSkewer", Donor = "WolfMeatSkewer", Station = CraftingStations.Cauldron, Level = 6, Amount = 1,
                Requirements = new[] { ("AsksvinMeat", 1), ("VoltureMeat", 1), ("Vineberry", 2), ("MushroomSmokePuff", 2) },
                Health = 62f, Stamina = 62f, Eitr = 30f, Regen = 6f, Minutes = 30f, Color = EmberColor,
                English = "Ember Skewer", Russian = "Тлеющий шашлык",
                EnglishDesc = "Asksvin and volture meat, still glowing from the embers it was cooked on.",
                RussianDesc = "Мясо пеплозавра и стервулканника, ещё тлеющее от углей, на которых его жарили."
            },
            new Dish
            {
                Key = "NorthernRoast", Donor = "SmokedMooseMeat", Station = CraftingStations.Cauldron, Level = 7, Amount = 1,
                Requirements = new[] { ("MooseMeat", 1), ("Lingonberry", 2), ("Kale", 2), ("Poteitr", 1) },
                Health = 70f, Stamina = 70f, Eitr = 35f, Regen = 7f, Minutes = 30f, Color = RoastColor,
                English = "Northern Roast", Russian = "Северное жаркое",
                EnglishDesc = "Moose roasted with lingonberries, kale and poteitr. It warms the hands and the mind.",
                RussianDesc = "Лосятина, запечённая с брусникой, капустой и картофэйтром. Греет и руки, и разум."
            },
            new Dish
            {
                Key = "HarvestStew", Donor = "TurnipStew", Station = CraftingStations.Cauldron, Level = 3, Amount = 3,
                Requirements = new[] { ("Carrot", 5), ("Turnip", 5), ("Onion", 5) },
                Health = 40f, Stamina = 40f, Regen = 3f, Minutes = 25f, Color = HarvestColor,
                English = "Harvest Stew", Russian = "Овощное рагу",
                EnglishDesc = "Whatever the garden gave too much of, in one big pot.",
                RussianDesc = "Всё, чего огород дал с избытком, в одном большом котле."
            },
            new Dish
            {
                Key = "HoneyBarleyCakes", Donor = "Bread", Station = CraftingStations.Cauldron, Level = 4, Amount = 3,
                Requirements = new[] { ("BarleyFlour", 10), ("Honey", 5) },
                Health = 45f, Stamina = 45f, Regen = 4f, Minutes = 25f, Color = HoneyCakeColor,
                English = "Honey Barley Cakes", Russian = "Медовые ячменные лепёшки",
                EnglishDesc = "Flat barley cakes sweetened with honey. They keep for days in a pack.",
                RussianDesc = "Плоские ячменные лепёшки на меду. Неделями лежат в дорожной сумке."
            },
            new Dish
            {
                Key = "KalePie", Donor = "RoastedCrustPie", RawDonor = "RoastedCrustPieUncooked", Station = CraftingStations.FoodPreparationTable, Level = 1, Amount = 2,
                Requirements = new[] { ("Kale", 10), ("BarleyFlour", 5), ("ChickenEgg", 2) },
                Health = 60f, Stamina = 60f, Regen = 6f, Minutes = 30f, Color = KalePieColor, RawColor = KalePieRawColor,
                English = "Kale Pie", Russian = "Капустный пирог",
                EnglishDesc = "A heavy green pie. After one slice the cold is easier to bear.",
                RussianDesc = "Тяжёлый зелёный пирог. После куска и холод терпеть легче.",
                RawEnglishDesc = "Kale under a barley crust. Bake it in an oven.",
                RawRussianDesc = "Капуста под ячменной коркой. Выпеките его в печи."
            },
            new Dish
            {
                Key = "PoteitrFritters", Donor = "OvenPancake", Station = CraftingStations.Cauldron, Level = 7, Amount = 3,
                Requirements = new[] { ("Poteitr", 6), ("OatFlour", 4), ("Onion", 2) },
                Health = 45f, Stamina = 45f, Eitr = 45f, Regen = 5f, Minutes = 25f, Color = FritterColor,
                English = "Poteitr Fritters", Russian = "Картофэйтровые драники",
                EnglishDesc = "Crisp fritters of grated poteitr. The eitr in them tingles on the tongue.",
                RussianDesc = "Хрустящие драники из тёртого картофэйтра. Эйтр в них покалывает язык."
            },
            new Dish
            {
                Key = "WitchBrew", DefaultOn = false, Donor = "SparklingShroomshake", Station = CraftingStations.Cauldron, Level = 1, Amount = 1,
                Requirements = new[] { ("Thistle", 3), ("MushroomYellow", 2), ("GreydwarfEye", 1) },
                Health = 20f, Stamina = 10f, Eitr = 30f, Regen = 2f, Minutes = 30f, Color = WitchBrewColor,
                English = "Witch's Brew", Russian = "Ведьмин отвар",
                EnglishDesc = "Thistle and yellow mushrooms steeped with a greydwarf eye. Bitter, but the mind grows sharp.",
                RussianDesc = "Чертополох и жёлтые грибы, настоянные с глазом серого карлика. Горько, зато ум яснеет."
            },
            new Dish
            {
                Key = "HexStew", DefaultOn = false, Donor = "SizzlingBerryBroth", Station = CraftingStations.Cauldron, Level = 2, Amount = 1,
                Requirements = new[] { ("Turnip", 2), ("Ooze", 1), ("Bloodbag", 1), ("Thistle", 1) },
                Health = 25f, Stamina = 12f, Eitr = 45f, Regen = 2f, Minutes = 30f, Color = HexStewColor,
                English = "Hex Stew", Russian = "Колдовская похлёбка",
                EnglishDesc = "A dark swamp stew of turnip, ooze and blood. The witches of the bog swear by it.",
                RussianDesc = "Тёмная болотная похлёбка из репы, слизи и крови. Болотные ведьмы клянутся ею."
            },
            new Dish
            {
                Key = "VolvaBroth", DefaultOn = false, Donor = "FierySvinstew", Station = CraftingStations.Cauldron, Level = 3, Amount = 1,
                Requirements = new[] { ("WolfMeat", 1), ("Onion", 2), ("FreezeGland", 1), ("Thistle", 2) },
                Health = 30f, Stamina = 15f, Eitr = 60f, Regen = 3f, Minutes = 30f, Color = VolvaBrothColor,
                English = "Völva's Broth", Russian = "Похлёбка вёльвы",
                EnglishDesc = "Wolf meat and onion with a freeze gland, as the seeresses of the peaks cook it.",
                RussianDesc = "Волчатина и лук с морозной железой — так варят её провидицы горных вершин."
            },
            new Dish
            {
                Key = "SeidrPorridge", DefaultOn = false, Donor = "YggdrasilPorridge", Station = CraftingStations.Cauldron, Level = 4, Amount = 1,
                Requirements = new[] { ("BarleyFlour", 4), ("Cloudberry", 3), ("Bloodbag", 1), ("Ooze", 1) },
                Health = 35f, Stamina = 17f, Eitr = 75f, Regen = 3f, Minutes = 30f, Color = SeidrPorridgeColor,
                English = "Seiðr Porridge", Russian = "Сейдова каша",
                EnglishDesc = "Barley and cloudberries cooked with blood and ooze. Food for those who work seiðr.",
                RussianDesc = "Ячмень и морошка, сваренные с кровью и слизью. Еда для тех, кто творит сейд."
            }
        };

        /// <summary>
        /// English and Russian names for ingredient ids, used only by Describe to write config
        /// descriptions. An id that is not listed would show as the raw id in both languages. Ice,
        /// Raspberry and ChickenMeat are absent, but they are used only by the fixed foods, whose
        /// descriptions are written out by hand in Bind.
        /// </summary>
        private static readonly Dictionary<string, (string, string)> IngredientNames = new Dictionary<string, (string, string)>
        {
            { "RawMeat", ("raw meat", "сырое мясо") },
            { "NeckTail", ("neck tail", "хвост никса") },
            { "Honey", ("honey", "мёд") },
            { "Dandelion", ("dandelion", "одуванчик") },
            { "DeerMeat", ("deer meat", "оленина") },
            { "CookedBjornMeat", ("cooked bear meat", "приготовленная медвежатина") },
            { "Carrot", ("carrot", "морковь") },
            { "Blueberries", ("blueberries", "черника") },
            { "MushroomYellow", ("yellow mushroom", "жёлтый гриб") },
            { "Bloodbag", ("bloodbag", "туша") },
            { "Entrails", ("entrails", "потроха") },
            { "Turnip", ("turnip", "репа") },
            { "Thistle", ("thistle", "чертополох") },
            { "WolfMeat", ("wolf meat", "волчатина") },
            { "FishRaw", ("raw fish", "сырая рыба") },
            { "Onion", ("onion", "лук") },
            { "FreezeGland", ("freeze gland", "морозная железа") },
            { "Mushroom", ("mushroom", "гриб") },
            { "LoxMeat", ("lox meat", "мясо быкоящера") },
            { "BarleyFlour", ("barley flour", "ячменная мука") },
            { "Cloudberry", ("cloudberries", "морошка") },
            { "HareMeat", ("hare meat", "зайчатина") },
            { "MushroomJotunPuffs", ("jotun puffs", "гриб йотунов") },
            { "MushroomMagecap", ("magecap", "волшебный гриб") },
            { "ChickenEgg", ("egg", "яйцо") },
            { "AsksvinMeat", ("asksvin tail", "хвост пеплозавра") },
            { "VoltureMeat", ("volture meat", "мясо стервулканника") },
            { "Vineberry", ("vineberry cluster", "гроздь лозовых ягод") },
            { "MushroomSmokePuff", ("smoke puff", "дымчатый гриб") },
            { "MooseMeat", ("moose meat", "мясо лося") },
            { "Lingonberry", ("lingonberries", "брусника") },
            { "Kale", ("kale", "кудрявая капуста") },
            { "Poteitr", ("poteitr", "картофэйтр") },
            { "OatFlour", ("oat flour", "овсяная мука") },
            { "GreydwarfEye", ("greydwarf eye", "глаз серого карлика") },
            { "Ooze", ("ooze", "слизь") }
        };

        /// <summary>
        /// Localization rows of key, English and Russian for the fixed foods, passed to
        /// Shared.AddTexts in Register. The keys match the names built by AddDish and AddCake:
        /// token quaveto_nordicale becomes $item_quaveto_nordicale, which refers to the first row.
        /// </summary>
        private static readonly (string, string, string)[] Texts =
        {
            ("item_quaveto_nordicale", "Strong Nordic Ale", "Крепкий нордский эль"),
            ("item_quaveto_nordicale_desc", "Honey, berries and northern ice, brewed strong enough to warm a frozen heart.", "Мёд, ягоды и северный лёд. Сварен так крепко, что согреет и замёрзшее сердце."),
            ("item_quaveto_sweetcake_uncooked", "Unbaked Sweet Cake", "Сырой сладкий кекс"),
            ("item_quaveto_sweetcake_uncooked_desc", "Cloudberry dough with honey. Bake it in an oven.", "Тесто с морошкой и мёдом. Выпеките его в печи."),
            ("item_quaveto_sweetcake", "Sweet Cake", "Сладкий кекс"),
            ("item_quaveto_sweetcake_desc", "A dark, sticky cake of cloudberries and honey.", "Тёмный липкий кекс из морошки и мёда."),
            ("item_quaveto_chickensausage", "Chicken Sausage", "Колбаса из курицы"),
            ("item_quaveto_chickensausage_desc", "Chicken, onion and kale stuffed tight and slow-cooked until golden.", "Курятина, лук и капуста, плотно набитые и томлёные до золотистой корочки.")
        };

        /// <summary>
        /// Target food values for every edible custom food, read by EnsureStats. The first three
        /// rows repeat the numbers given in AddAle, AddCake and AddSausage, so a change in one
        /// place needs the same change here, or EnsureStats will set the item back. The uncooked
        /// dough and the raw pieces are not listed, so their zeroed values are never checked.
        /// </summary>
        private static IEnumerable<(string Prefab, string Name, float Health, float Stamina, float Eitr, float Regen)> Stats()
        {
            yield return (AlePrefab, "Strong Nordic Ale", 70f, 70f, 0f, 6f);
            yield return (CakePrefab, "Sweet Cake", 60f, 60f, 0f, 6f);
            yield return (SausagePrefab, "Chicken Sausage", 75f, 75f, 0f, 5f);
            // Each dish is looked up by dish.Prefab, which for RoyalPulledBear is SuperPulledBear
            // because that entry sets PrefabName.
            foreach (var dish in Dishes) { yield return (dish.Prefab, dish.English, dish.Health, dish.Stamina, dish.Eitr, dish.Regen); }
        }

        /// <summary>
        /// Creates a toggle for every food in the Foods section and hooks each one to
        /// EnsureRecipes, so switching a toggle during play turns the matching recipe on or off.
        /// Handlers that fire before registration return at once because _registered is still
        /// false.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _ale = ConfigCategories.BindConfig(config, "Foods", "NordicAle", true, "EN: Strong Nordic Ale, 2 per craft where Lingonberry Juice is made: 5 lingonberries, 5 ice, 10 honey, 10 raspberries. 70 health, 70 stamina, 6 health regen. RU: Крепкий нордский эль, 2 за крафт там же, где брусничный сок: 5 брусники, 5 льда, 10 мёда, 10 малины. 70 здоровья, 70 выносливости, реген здоровья 6.", true, 1);
            _cake = ConfigCategories.BindConfig(config, "Foods", "SweetCake", true, "EN: Sweet Cake: the dough is mixed where Unbaked Sweetbread is made from 10 cloudberries, 2 eggs, 10 honey and 5 barley flour, then baked in the oven. 60 health, 60 stamina, 6 health regen. RU: Сладкий кекс: тесто там же, где сырая сдобная булка, из 10 морошки, 2 яиц, 10 мёда и 5 ячменной муки, потом выпечь в печи. 60 здоровья, 60 выносливости, реген здоровья 6.", true, 2);
            _sausage = ConfigCategories.BindConfig(config, "Foods", "ChickenSausage", true, "EN: Chicken Sausage, made where Sausages are made: 5 chicken meat, 2 bloodbags, 6 onions, 10 kale. 75 health, 75 stamina, 5 health regen. RU: Колбаса из курицы, готовится там же, где колбаски: 5 курятины, 2 туши, 6 лука, 10 кудрявой капусты. 75 здоровья, 75 выносливости, реген здоровья 5.", true, 3);
            // The three fixed foods take orders 1 to 3, so the dishes continue from 4; with 19
            // dishes the last one gets 22.
            var order = 4;
            foreach (var dish in Dishes)
                dish.Enabled = ConfigCategories.BindConfig(config, "Foods", dish.Key, dish.DefaultOn, Describe(dish), true, order++);
            // Each handler re-runs the whole EnsureRecipes pass, so changing one toggle also
            // re-checks every food's stats and the fixed foods' stations.
            foreach (var entry in new[] { _ale, _cake, _sausage })
                entry.SettingChanged += (_, __) => EnsureRecipes();
            foreach (var dish in Dishes)
                dish.Enabled.SettingChanged += (_, __) => EnsureRecipes();
        }

        /// <summary>
        /// Can be called many times. It returns while Jotunn's PrefabManager or any fixed donor is
        /// absent, creates everything on the first call that finds them all, and after that only
        /// refreshes the recipes.
        /// </summary>
        internal static void Register()
        {
            if (PrefabManager.Instance == null) return; // Jotunn not ready, no custom recipes
            if (_registered) { EnsureRecipes(); return; }
            try
            {
                // Only the fixed donors and the oven hold back the whole registration. A missing
                // dish donor or ingredient skips just that dish inside AddNewDish.
                foreach (var donor in new[] { AleDonor, DoughDonor, CakeDonor, SausageDonor, Oven })
                    if (PrefabManager.Instance.GetPrefab(donor) == null) return; // donor missing, wait for the next call
                Shared.AddTexts(Texts);
                Shared.AddTexts(DishTexts());
                // &= does not short-circuit, so every food is still attempted after a failure; ok
                // only decides which log line is written.
                var ok = AddAle();
                ok &= AddCake();
                ok &= AddSausage();
                foreach (var dish in Dishes) ok &= AddNewDish(dish);
                // Set even when ok is false, so items that failed are not tried again on later
                // calls.
                _registered = true;
                // Applies the toggles and stations at once if ObjectDB already exists; otherwise a
                // later Register call or toggle change does it.
                EnsureRecipes();
                Shared.Log.LogInfo(ok ? "QUAVETO: custom foods registered." : "QUAVETO: some custom foods failed to register.");
            }
            catch (Exception error) { Shared.Log.LogError("QUAVETO: custom foods failed. " + error); }
        }

        // Sets the food values of every custom food back to its own ones if something changed them.
        private static void EnsureStats()
        {
            // Reads ObjectDB.instance without a null check. EnsureRecipes, its only caller,
            // returns earlier while ObjectDB.instance is null.
            foreach (var entry in Stats())
            {
                // A food missing from ObjectDB, such as a dish that AddNewDish skipped, yields
                // null here and is passed over.
                var shared = ObjectDB.instance.GetItemPrefab(entry.Prefab)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                // Mathf.Approximately keeps float rounding from counting as a change. If any of
                // the four values differs, a warning lists the old and new numbers and all four
                // values are written back.
                if (shared == null || (Mathf.Approximately(shared.m_food, entry.Health) && Mathf.Approximately(shared.m_foodStamina, entry.Stamina) && Mathf.Approximately(shared.m_foodRegen, entry.Regen) && Mathf.Approximately(shared.m_foodEitr, entry.Eitr))) continue;
                Shared.Log.LogWarning($"QUAVETO: {entry.Name} had {shared.m_food}/{shared.m_foodStamina}/regen {shared.m_foodRegen}/eitr {shared.m_foodEitr} ({shared.m_name}); set back to {entry.Health}/{entry.Stamina}/regen {entry.Regen}/eitr {entry.Eitr}.");
                shared.m_food = entry.Health;
                shared.m_foodStamina = entry.Stamina;
                shared.m_foodRegen = entry.Regen;
                shared.m_foodEitr = entry.Eitr;
            }
        }

        // Foods are crafted at the station their donor is crafted at, so moving a donor's recipe moves these too.
        internal static void EnsureRecipes()
        {
            // Does nothing before registration or while ObjectDB is absent, because RecipeOf and
            // EnsureStats read ObjectDB.instance directly.
            if (!_registered || ObjectDB.instance == null) return;
            EnsureStats();
            // For the cake the dough's recipe is the one handled, since the baked cake is created
            // without an ItemConfig.
            foreach (var (prefab, donor, enabled) in new[] { (AlePrefab, AleDonor, _ale), (DoughPrefab, DoughDonor, _cake), (SausagePrefab, SausageDonor, _sausage) })
            {
                var recipe = RecipeOf(prefab);
                if (recipe == null) continue;
                // A null toggle means Bind has not run, and the recipe then stays enabled.
                recipe.m_enabled = enabled == null || enabled.Value;
                var source = RecipeOf(donor);
                // When the donor has no recipe or no station, the station that CopyStation chose
                // at registration is kept.
                if (source?.m_craftingStation != null)
                {
                    // The minimum station level falls back to one instead of copying zero.
                    recipe.m_craftingStation = source.m_craftingStation;
                    recipe.m_repairStation = source.m_repairStation;
                    // For example, a donor level of 0 becomes 1, and a level of 3 stays 3.
                    recipe.m_minStationLevel = Math.Max(1, source.m_minStationLevel);
                }
            }
            // For an oven dish the recipe of its raw piece is the one that is switched.
            foreach (var dish in Dishes)
            {
                // Dishes keep the Station and Level from their table entry, and only the enabled
                // flag is refreshed here. The cooked item of an oven dish is created without an
                // ItemConfig, which is why its raw piece is looked up instead.
                var recipe = RecipeOf(dish.RawDonor != null ? dish.RawPrefab : dish.Prefab);
                if (recipe != null) recipe.m_enabled = dish.Enabled == null || dish.Enabled.Value;
            }
        }

        /// <summary>
        /// Finds the recipe that produces the named item. Returns null when the prefab, its
        /// ItemDrop or its item data is missing. Needs ObjectDB.instance to be set.
        /// </summary>
        private static Recipe RecipeOf(string prefab)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return item?.m_itemData == null ? null : ObjectDB.instance.GetRecipe(item.m_itemData);
        }

        /// <summary>
        /// Shared builder for the ale and the sausage. It creates a Jotunn item from donor with a
        /// recipe that takes the given requirements and yields amount per craft. It then renames
        /// the item to $item_ plus token, sets its food values, recolors it through StaffIcons and
        /// passes it to ItemManager. Returns false when the item has no shared data, and otherwise
        /// returns the result of AddItem.
        /// </summary>
        private static bool AddDish(string prefab, string donor, string token, int amount, (string, int)[] requirements, float health, float stamina, float regen, Action<float[], int, int> recolor, string fallbackStation)
        {
            var recipeConfig = new ItemConfig { Name = "$item_" + token, Description = "$item_" + token + "_desc", Amount = amount };
            // The station comes from the donor's recipe when ObjectDB has one, and from
            // fallbackStation otherwise.
            CopyStation(recipeConfig, donor, fallbackStation);
            foreach (var (item, amountNeeded) in requirements) recipeConfig.AddRequirement(item, amountNeeded);
            var custom = new CustomItem(prefab, donor, recipeConfig);
            var shared = custom.ItemDrop?.m_itemData?.m_shared;
            if (shared == null) return false;
            // Passes the item's current burn time back in, so only the names and stats change;
            // eitr stays at its default of 0.
            SetFood(shared, "$item_" + token, "$item_" + token + "_desc", health, stamina, regen, shared.m_foodBurnTime);
            StaffIcons.Apply(custom.ItemDrop, recolor, prefab);
            StaffIcons.RecolorModel(custom.ItemPrefab, recolor, prefab);
            return ItemManager.Instance.AddItem(custom);
        }

        /// <summary>
        /// Two ales per craft from 5 lingonberries, 5 ice, 10 honey and 10 raspberries. The 70/70/6
        /// values must match the first row of Stats.
        /// </summary>
        private static bool AddAle()
        {
            return AddDish(AlePrefab, AleDonor, "quaveto_nordicale", 2, new[]
            {
                ("Lingonberry", 5),
                ("Ice", 5),
                ("Honey", 10),
                ("Raspberry", 10)
            }, 70f, 70f, 6f, AleColor, CraftingStations.Cauldron);
        }

        /// <summary>
        /// One sausage per craft from 5 chicken meat, 2 bloodbags, 6 onions and 10 kale. The
        /// 75/75/5 values must match the Stats row for SausagePrefab.
        /// </summary>
        private static bool AddSausage()
        {
            return AddDish(SausagePrefab, SausageDonor, "quaveto_chickensausage", 1, new[]
            {
                ("ChickenMeat", 5),
                ("Bloodbag", 2),
                ("Onion", 6),
                ("Kale", 10)
            }, 75f, 75f, 5f, SausageColor, CraftingStations.Cauldron);
        }

        /// <summary>
        /// Builds the cake as two items and a conversion. The uncooked dough is cloned from
        /// DoughDonor and has a recipe at the donor's station. The cooked cake is also cloned from
        /// DoughDonor, but it has no recipe and takes its eating behavior from CakeDonor. The dough
        /// is then registered to bake into the cake in the oven. Returns false at the first step
        /// that fails.
        /// </summary>
        private static bool AddCake()
        {
            var recipeConfig = new ItemConfig
            {
                Name = "$item_quaveto_sweetcake_uncooked",
                Description = "$item_quaveto_sweetcake_uncooked_desc"
            };
            // Falls back to the food preparation table when the donor dough has no recipe or no
            // station.
            CopyStation(recipeConfig, DoughDonor, CraftingStations.FoodPreparationTable);
            recipeConfig.AddRequirement("Cloudberry", 10);
            recipeConfig.AddRequirement("ChickenEgg", 2);
            recipeConfig.AddRequirement("Honey", 10);
            recipeConfig.AddRequirement("BarleyFlour", 5);
            var uncooked = new CustomItem(DoughPrefab, DoughDonor, recipeConfig);
            var uncookedShared = uncooked.ItemDrop?.m_itemData?.m_shared;
            if (uncookedShared == null) return false;
            uncookedShared.m_name = "$item_quaveto_sweetcake_uncooked";
            uncookedShared.m_description = "$item_quaveto_sweetcake_uncooked_desc";
            StaffIcons.Apply(uncooked.ItemDrop, DoughColor, DoughPrefab);
            StaffIcons.RecolorModel(uncooked.ItemPrefab, DoughColor, DoughPrefab);

            // No ItemConfig is passed, so the cake has no crafting recipe and comes only from the
            // oven conversion below.
            var cooked = new CustomItem(CakePrefab, DoughDonor);
            var cookedShared = cooked.ItemDrop?.m_itemData?.m_shared;
            var donorShared = PrefabManager.Instance.GetPrefab(CakeDonor)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (cookedShared == null || donorShared == null) return false;
            // Cloned from the dough, the cake starts with the dough's item settings. These lines
            // make it a consumable and copy the eat animation time, drink flag, status effect and
            // burn time from the cooked donor.
            cookedShared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            cookedShared.m_foodEatAnimTime = donorShared.m_foodEatAnimTime;
            cookedShared.m_isDrink = donorShared.m_isDrink;
            cookedShared.m_consumeStatusEffect = donorShared.m_consumeStatusEffect;
            SetFood(cookedShared, "$item_quaveto_sweetcake", "$item_quaveto_sweetcake_desc", 60f, 60f, 6f, donorShared.m_foodBurnTime);
            // The cake's own link is cleared, and the dough's m_appendToolTip is pointed at the
            // cake's ItemDrop. AddOvenDish sets the same link for raw pieces.
            cookedShared.m_appendToolTip = null;
            // The dough's food values are zeroed, so only the baked cake counts as food.
            uncookedShared.m_food = 0f;
            uncookedShared.m_foodStamina = 0f;
            uncookedShared.m_foodEitr = 0f;
            uncookedShared.m_foodRegen = 0f;
            uncookedShared.m_appendToolTip = cooked.ItemDrop;
            StaffIcons.Apply(cooked.ItemDrop, CakeColor, CakePrefab);
            StaffIcons.RecolorModel(cooked.ItemPrefab, CakeColor, CakePrefab);

            // Both items must be added before the conversion that names them. The || stops at the
            // first failure, so the cake is not added if adding the dough fails.
            if (!ItemManager.Instance.AddItem(uncooked) || !ItemManager.Instance.AddItem(cooked)) return false;
            // CookTime is taken from the oven's own conversion for the donor dough, or 50 when
            // none is found.
            return ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
            {
                Station = Oven,
                FromItem = DoughPrefab,
                ToItem = CakePrefab,
                CookTime = OvenCookTime(DoughDonor)
            }));
        }

        /// <summary>
        /// Overwrites the display name, description and all five food values of a shared item
        /// block. Eitr is optional and defaults to 0, so AddDish's callers leave it at zero while
        /// the dishes pass their own value.
        /// </summary>
        private static void SetFood(ItemDrop.ItemData.SharedData shared, string name, string description, float health, float stamina, float regen, float burnTime, float eitr = 0f)
        {
            shared.m_name = name;
            shared.m_description = description;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodEitr = eitr;
            shared.m_foodRegen = regen;
            shared.m_foodBurnTime = burnTime;
        }

        /// <summary>
        /// Writes the donor recipe's station name into config, or fallback when ObjectDB, the donor
        /// item or its recipe is not available yet, or when the recipe has no station. The minimum
        /// level is the donor's level raised to at least 1, or 1 when there is no recipe. For the
        /// fixed foods, EnsureRecipes later copies the station again onto the live recipe.
        /// </summary>
        private static void CopyStation(ItemConfig config, string donor, string fallback)
        {
            var donorItem = PrefabManager.Instance.GetPrefab(donor)?.GetComponent<ItemDrop>();
            var recipe = donorItem != null && ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(donorItem.m_itemData) : null;
            config.CraftingStation = recipe?.m_craftingStation != null ? recipe.m_craftingStation.name : fallback;
            config.MinStationLevel = recipe != null ? Math.Max(1, recipe.m_minStationLevel) : 1;
        }

        /// <summary>
        /// Searches the oven prefab's CookingStation conversions for one whose source prefab name
        /// equals from, and returns its cook time; the first match wins. Returns 50 when the oven,
        /// its CookingStation or a matching conversion is missing.
        /// </summary>
        private static float OvenCookTime(string from)
        {
            var conversions = PrefabManager.Instance.GetPrefab(Oven)?.GetComponent<CookingStation>()?.m_conversion;
            if (conversions != null)
                foreach (var conversion in conversions)
                    if (conversion?.m_from != null && conversion.m_from.name == from) return conversion.m_cookTime;
            return 50f;
        }

        /// <summary>
        /// Checks everything one dish needs before creating anything: the donor, the raw donor if
        /// there is one, and each ingredient prefab. A missing one logs a warning and returns
        /// false, so only that dish is skipped. Exceptions are caught here as well, so one failing
        /// dish does not stop Register's loop from adding the rest.
        /// </summary>
        private static bool AddNewDish(Dish dish)
        {
            try
            {
                // RawDonor is null for directly crafted dishes, and the null check skips it.
                foreach (var donor in new[] { dish.Donor, dish.RawDonor })
                    if (donor != null && PrefabManager.Instance.GetPrefab(donor) == null)
                    {
                        Shared.Log.LogWarning($"QUAVETO: {dish.English} is not added, {donor} is missing.");
                        return false;
                    }
                foreach (var (item, _) in dish.Requirements)
                    if (PrefabManager.Instance.GetPrefab(item) == null)
                    {
                        Shared.Log.LogWarning($"QUAVETO: {dish.English} is not added, ingredient {item} is missing.");
                        return false;
                    }
                // A raw donor selects the oven path; without one the dish is crafted directly.
                return dish.RawDonor == null ? AddPlainDish(dish) : AddOvenDish(dish);
            }
            catch (Exception error) { Shared.Log.LogError("QUAVETO: " + dish.English + " failed. " + error); return false; }
        }

        /// <summary>
        /// Builds the Jotunn recipe from the dish entry. Because token already starts with item_,
        /// only $ is added in front: BogGoulash gives Name $item_quaveto_boggoulash and Description
        /// $item_quaveto_boggoulash_desc. Station and level come from the entry, not from the
        /// donor.
        /// </summary>
        private static ItemConfig RecipeConfig(Dish dish, string token)
        {
            var config = new ItemConfig { Name = "$" + token, Description = "$" + token + "_desc", Amount = dish.Amount, CraftingStation = dish.Station, MinStationLevel = dish.Level };
            foreach (var (item, amount) in dish.Requirements) config.AddRequirement(item, amount);
            return config;
        }

        /// <summary>
        /// Creates a directly crafted dish from Donor with the recipe built by RecipeConfig, then
        /// sets its names and stats from the entry. Minutes is turned into seconds for the burn
        /// time, so 30 minutes gives 1800. Returns false when the item has no shared data, and
        /// otherwise returns the result of AddItem.
        /// </summary>
        private static bool AddPlainDish(Dish dish)
        {
            var custom = new CustomItem(dish.Prefab, dish.Donor, RecipeConfig(dish, dish.Token));
            var shared = custom.ItemDrop?.m_itemData?.m_shared;
            if (shared == null) return false;
            SetFood(shared, "$" + dish.Token, "$" + dish.Token + "_desc", dish.Health, dish.Stamina, dish.Regen, dish.Minutes * 60f, dish.Eitr);
            shared.m_appendToolTip = null; // donor's Append Tooltip is copied too, it would point at the donor
            StaffIcons.Apply(custom.ItemDrop, dish.Color, dish.Prefab);
            StaffIcons.RecolorModel(custom.ItemPrefab, dish.Color, dish.Prefab);
            return ItemManager.Instance.AddItem(custom);
        }

        /// <summary>
        /// Creates the raw piece, which uses the dish's recipe, and the cooked dish, which is made
        /// from Donor without a recipe, then joins them with an oven conversion. For MistlandPie
        /// the raw prefab is QUAVETO_MistlandPieUncooked with token
        /// item_quaveto_mistlandpie_uncooked, and the cooked prefab is QUAVETO_MistlandPie.
        /// </summary>
        private static bool AddOvenDish(Dish dish)
        {
            var token = dish.Token + "_uncooked";
            var uncooked = new CustomItem(dish.RawPrefab, dish.RawDonor, RecipeConfig(dish, token));
            var cooked = new CustomItem(dish.Prefab, dish.Donor);
            var rawShared = uncooked.ItemDrop?.m_itemData?.m_shared;
            var shared = cooked.ItemDrop?.m_itemData?.m_shared;
            if (rawShared == null || shared == null) return false;
            rawShared.m_name = "$" + token;
            rawShared.m_description = "$" + token + "_desc";
            rawShared.m_food = 0f; rawShared.m_foodStamina = 0f; rawShared.m_foodEitr = 0f; rawShared.m_foodRegen = 0f; // a raw piece is not meant to be eaten
            // The raw piece's link points at the cooked dish, while the cooked dish's link is
            // cleared two lines below.
            rawShared.m_appendToolTip = cooked.ItemDrop;
            SetFood(shared, "$" + dish.Token, "$" + dish.Token + "_desc", dish.Health, dish.Stamina, dish.Regen, dish.Minutes * 60f, dish.Eitr);
            shared.m_appendToolTip = null;
            // A raw piece uses RawColor when its entry has one; both oven dishes in the table set
            // it.
            var color = dish.RawColor ?? dish.Color;
            StaffIcons.Apply(uncooked.ItemDrop, color, dish.RawPrefab);
            StaffIcons.RecolorModel(uncooked.ItemPrefab, color, dish.RawPrefab);
            StaffIcons.Apply(cooked.ItemDrop, dish.Color, dish.Prefab);
            StaffIcons.RecolorModel(cooked.ItemPrefab, dish.Color, dish.Prefab);
            // The raw piece is added first. If that fails, the cooked dish is not added and no
            // conversion is made.
            if (!ItemManager.Instance.AddItem(uncooked) || !ItemManager.Instance.AddItem(cooked)) return false;
            // The bake time is copied from the oven conversion of RawDonor, falling back to 50.
            return ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
            {
                Station = Oven,
                FromItem = dish.RawPrefab,
                ToItem = dish.Prefab,
                CookTime = OvenCookTime(dish.RawDonor)
            }));
        }

        /// <summary>
        /// Builds the bilingual description for a dish's toggle in Bind. For HoneyGlazedHam the
        /// English part starts: EN: Honey-Glazed Ham, 2 per craft. Cauldron level 1: raw meat x1,
        /// neck tail x1, honey x2, dandelion x2. 28 health, 28 stamina, regen 2, own time 25 min.
        /// The same text then follows in Russian.
        /// </summary>
        private static string Describe(Dish dish)
        {
            var from = new List<string>(); var translated = new List<string>();
            foreach (var (item, amount) in dish.Requirements)
            {
                // An ingredient missing from IngredientNames falls back to its prefab id in both
                // languages.
                var name = IngredientNames.TryGetValue(item, out var pair) ? pair : (item, item);
                from.Add(name.Item1 + " x" + amount); translated.Add(name.Item2 + " x" + amount);
            }
            var baked = dish.RawDonor != null;
            // A dish with a raw donor is described as mixed at the food preparation table and
            // baked in the oven. Every other dish is described as a cauldron recipe with its
            // Level, whatever its Station field holds.
            var ways = baked ? "Mixed at the food preparation table, then baked in the oven" : "Cauldron level " + dish.Level;
            var waysRu = baked ? "Смешать на разделочном столе, потом выпечь в печи" : "Котёл, уровень " + dish.Level;
            var eitr = dish.Eitr > 0f ? ", " + dish.Eitr + " eitr" : ""; // empty for the dishes without eitr
            var ruEitr = dish.Eitr > 0f ? ", " + dish.Eitr + " эйтра" : "";
            // Numbers are joined with the default float formatting, so 28f prints as 28.
            return "EN: " + dish.English + ", " + dish.Amount + " per craft. " + ways + ": " + string.Join(", ", from) + ". " + dish.Health + " health, " + dish.Stamina + " stamina" + eitr + ", regen " + dish.Regen + ", own time " + dish.Minutes + " min (Food/BaseMinutes replaces it unless 0), then the Food duration multiplier. RU: " + dish.Russian + ", " + dish.Amount + " за крафт. " + waysRu + ": " + string.Join(", ", translated) + ". " + dish.Health + " здоровья, " + dish.Stamina + " выносливости" + ruEitr + ", реген " + dish.Regen + ", своё время " + dish.Minutes + " мин (Food/BaseMinutes заменяет его, если не 0), потом множитель длительности еды.";
        }

        /// <summary>
        /// Localization rows for the dishes: two for each dish, and two more for each dish with a
        /// raw donor. The keys are the same tokens that RecipeConfig and AddOvenDish use.
        /// </summary>
        private static IEnumerable<(string Key, string English, string Russian)> DishTexts()
        {
            foreach (var dish in Dishes)
            {
                yield return (dish.Token, dish.English, dish.Russian);
                yield return (dish.Token + "_desc", dish.EnglishDesc, dish.RussianDesc);
                if (dish.RawDonor == null) continue;
                // The Russian raw name lowercases the first letter after Сырой, so Туманный пирог
                // becomes Сырой туманный пирог. An empty Russian name would throw here.
                yield return (dish.Token + "_uncooked", "Uncooked " + dish.English, "Сырой " + char.ToLowerInvariant(dish.Russian[0]) + dish.Russian.Substring(1));
                yield return (dish.Token + "_uncooked_desc", dish.RawEnglishDesc, dish.RawRussianDesc);
            }
        }

        /// <summary>
        /// Recolor callbacks of type Action&lt;float[], int, int&gt;, the type of Dish.Color,
        /// Dish.RawColor and AddDish's recolor argument. StaffIcons.Apply and RecolorModel receive
        /// them together with the prefab name. Each one passes the pixel array to IconRecolor with
        /// fixed values.
        /// </summary>
        private static void HamColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.05f, 0.10f, 0.105f, 1.25f, 1.20f, 0.15f); }
        private static void RoyalBearColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.05f, 0.10f, 0.96f, 1.20f, 0.85f, 0.20f); IconRecolor.TintNeutrals(px, 0.75f, 0.60f, 0.25f, 0.35f, 0.30f); }
        private static void RagoutColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.07f, 0.09f, 0.22f, 0.70f, 0.80f, 0.35f); }
        private static void GoulashColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.03f, 0.10f, 0.20f, 1.10f, 1.00f, 0.20f); IconRecolor.TintNeutrals(px, 0.36f, 0.44f, 0.26f, 0.50f, 0.25f); }
        private static void BogFishColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.02f, 0.10f, 0.16f, 0.90f, 0.90f, 0.20f); }
        private static void MountainCatchColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.06f, 0.08f, 0.11f, 1.35f, 1.15f, 0.15f); }
        private static void ChowderColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.12f, 0.08f, 0.55f, 0.55f, 1.20f, 0.20f); }
        private static void FlatbreadColor(float[] px, int width, int height) { IconRecolor.TintNeutrals(px, 0.66f, 0.45f, 0.22f, 0.75f, 0.35f); }
        private static void MistPieColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.09f, 0.12f, 0.78f, 0.40f, 1.00f, 0.10f); }
        private static void MistPieRawColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.09f, 0.12f, 0.78f, 0.45f, 1.05f, 0.10f); }
        private static void EmberColor(float[] px, int width, int height) { IconRecolor.TintNeutrals(px, 0.35f, 0.30f, 0.30f, 0.70f, 0.40f); IconRecolor.Shift(px, 0.03f, 0.10f, 0.06f, 1.80f, 1.50f, 0.20f); }
        private static void RoastColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.05f, 0.10f, 0.58f, 0.35f, 1.25f, 0.10f); }
        private static void HarvestColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.12f, 0.12f, 0.065f, 1.35f, 1.05f, 0.15f); }
        private static void HoneyCakeColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.09f, 0.08f, 0.115f, 1.45f, 1.10f, 0.10f); }
        private static void KalePieColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.08f, 0.12f, 0.28f, 1.00f, 0.80f, 0.15f); }
        private static void KalePieRawColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.08f, 0.12f, 0.28f, 0.90f, 0.90f, 0.15f); }
        private static void FritterColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.10f, 0.12f, 0.72f, 1.00f, 0.95f, 0.12f); }
        /// <summary>
        /// The calls work on the same array one after another, so each shift acts on the result of
        /// the one before, and changing their order changes the colors.
        /// </summary>
        private static void WitchBrewColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.25f, 0.12f, 0.80f, 1.20f, 0.90f, 0.10f); IconRecolor.Shift(px, 0.70f, 0.10f, 0.75f, 1.90f, 0.75f, 0.10f); IconRecolor.Shift(px, 0.06f, 0.06f, 0.88f, 0.80f, 0.80f, 0.15f); }
        private static void HexStewColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.22f, 0.14f, 0.86f, 1.50f, 0.62f, 0.10f); }
        private static void VolvaBrothColor(float[] px, int width, int height) { IconRecolor.TintNeutrals(px, 0.40f, 0.38f, 0.80f, 0.80f, 0.30f); IconRecolor.Shift(px, 0.35f, 0.15f, 0.70f, 1.30f, 1.00f, 0.10f); }
        private static void SeidrPorridgeColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.36f, 0.20f, 0.77f, 1.20f, 0.80f, 0.10f); IconRecolor.Shift(px, 0.14f, 0.05f, 0.12f, 1.00f, 1.10f, 0.20f); }
        private static void AleColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.97f, 0.14f, 0.11f, 1.00f, 1.25f, 0.20f); }
        private static void DoughColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.09f, 0.14f, 0.97f, 1.80f, 0.95f, 0.04f); }
        private static void CakeColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.09f, 0.14f, 0.96f, 2.60f, 0.60f, 0.04f); }
        private static void SausageColor(float[] px, int width, int height) { IconRecolor.Shift(px, 0.02f, 0.09f, 0.075f, 1.15f, 1.30f, 0.12f); }

        /// <summary>
        /// Plain data record for one entry of Dishes. Its fields are set by object initializers,
        /// except Enabled, which Bind fills in.
        /// </summary>
        private sealed class Dish
        {
            /// <summary>
            /// Key is the config key in Bind and the base of the prefab names and the token.
            /// </summary>
            internal string Key;
            internal string Donor;
            /// <summary>
            /// A set RawDonor means the dish is made as a raw piece and baked; null means it is
            /// crafted directly.
            /// </summary>
            internal string RawDonor;
            /// <summary>
            /// Station and Level apply to the recipe built in RecipeConfig, which is the dish
            /// itself or, for an oven dish, its raw piece.
            /// </summary>
            internal string Station;
            internal int Level;
            internal int Amount;
            internal (string, int)[] Requirements;
            internal float Health;
            internal float Stamina;
            internal float Eitr;
            internal float Regen;
            /// <summary>
            /// Burn time in minutes, multiplied by 60 in AddPlainDish and AddOvenDish.
            /// </summary>
            internal float Minutes;
            internal Action<float[], int, int> Color;
            /// <summary>
            /// Colors the raw piece; when null, the cooked Color is used for the raw piece as well.
            /// </summary>
            internal Action<float[], int, int> RawColor;
            internal string English;
            internal string Russian;
            internal string EnglishDesc;
            internal string RussianDesc;
            internal string RawEnglishDesc;
            internal string RawRussianDesc;
            /// <summary>
            /// When set, replaces the QUAVETO_ name for the cooked item only; RawPrefab ignores it.
            /// </summary>
            internal string PrefabName;
            /// <summary>
            /// Null until Bind runs, and null is read as enabled.
            /// </summary>
            internal ConfigEntry<bool> Enabled;
            /// <summary>
            /// The last four entries in the table set this to false, so they start disabled.
            /// </summary>
            internal bool DefaultOn = true;

            /// <summary>
            /// RoyalPulledBear gives SuperPulledBear, and BogGoulash gives QUAVETO_BogGoulash.
            /// </summary>
            internal string Prefab => PrefabName ?? "QUAVETO_" + Key;
            /// <summary>
            /// MistlandPie gives QUAVETO_MistlandPieUncooked, and KalePie gives
            /// QUAVETO_KalePieUncooked.
            /// </summary>
            internal string RawPrefab => "QUAVETO_" + Key + "Uncooked";
            /// <summary>
            /// Lower-cased so that, for example, "BogGoulash" gives "item_quaveto_boggoulash".
            /// </summary>
            internal string Token => "item_quaveto_" + Key.ToLowerInvariant();
        }
    }
}

// Mixes made from this lab's drugs take the look of the drug they came from: its presentation profile, and its baggie
// and jar contents where it has them. New products are picked up as they appear.
